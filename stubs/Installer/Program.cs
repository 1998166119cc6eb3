// Stand-in for the installer that the update server serves as setup.exe: --extract DIR writes the
// package it carries (a blank placeholder .msix) into DIR; anything else fails.
if (args is not ["--extract", var folder]) return 1;
Directory.CreateDirectory(folder);
using var package = typeof(Program).Assembly.GetManifestResourceStream("placeholder.msix")!;
using var file = File.Create(Path.Combine(folder, "package.msix"));
package.CopyTo(file);
return 0;
