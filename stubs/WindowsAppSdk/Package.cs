// Stand-in for the WinRT package, deployment and marshalling APIs. The package is the program's
// assembly; AddPackageAsync copies a package into a Packages folder under LocalApplicationData.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new();
        public PackageId Id { get; } = new();
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; } = new(Manifest.Program.GetName().Version);
    }

    public readonly struct PackageVersion(Version version)
    {
        public ushort Major { get; } = (ushort)version.Major;
        public ushort Minor { get; } = (ushort)version.Minor;
        public ushort Build { get; } = (ushort)version.Build;
        public ushort Revision { get; } = (ushort)version.Revision;
    }
}

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions { None = 0, ForceApplicationShutdown = 1 }

    public sealed class DeploymentResult(Exception? extendedErrorCode, string errorText)
    {
        public Exception? ExtendedErrorCode { get; } = extendedErrorCode;
        public string ErrorText { get; } = errorText;
    }

    public sealed class PackageManager
    {
        /// <summary>
        /// Here the package file is only copied into Packages under local application data, and
        /// dependencyPackageUris and options are ignored. The real PackageManager installs and
        /// registers the package.
        /// </summary>
        public Task<DeploymentResult> AddPackageAsync(Uri packageUri, IEnumerable<Uri>? dependencyPackageUris, DeploymentOptions options) => Task.Run(() =>
        {
            if (!File.Exists(packageUri.LocalPath))
                return new DeploymentResult(new FileNotFoundException(null, packageUri.LocalPath), "The package was not found.");
            var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            Directory.CreateDirectory(packages);
            File.Copy(packageUri.LocalPath, Path.Combine(packages, Path.GetFileName(packageUri.LocalPath)), true);
            return new DeploymentResult(null, "");
        });
    }
}

namespace WinRT
{
    public static class MarshalInspectable<T>
    {
        public static nint FromManaged(T value) => Marshal.GetIUnknownForObject(value!);
    }
}

/// <summary>What the package manifest would name: the program, and its widget provider class.</summary>
internal static class Manifest
{
    public static readonly Assembly Program = Assembly.Load("Companion");

    public static readonly Type WidgetProvider = Program.GetTypes()
        .First(type => type.IsClass && typeof(Microsoft.Windows.Widgets.Providers.IWidgetProvider).IsAssignableFrom(type));
}
