// Stand-in for the Windows App SDK's app lifecycle and WinRT's activation types. The first live
// process to ask for a key owns it (a file in the temp folder names it); a later one hands its
// activation to the owner as a file in a mailbox folder, raised there as Activated.
using System.Diagnostics;

namespace Microsoft.Windows.AppLifecycle
{
    using global::Windows.ApplicationModel.Activation;
    using global::Windows.Foundation;

    public enum ExtendedActivationKind { Launch, Protocol }

    public sealed class AppActivationArguments(ExtendedActivationKind kind, object? data)
    {
        public ExtendedActivationKind Kind { get; } = kind;
        public object? Data { get; } = data;

        internal static AppActivationArguments From(string? argument) =>
            Uri.TryCreate(argument, UriKind.Absolute, out var uri)
                ? new(ExtendedActivationKind.Protocol, new ProtocolActivatedEventArgs(uri))
                : new(ExtendedActivationKind.Launch, null);
    }

    public sealed class AppInstance
    {
        private readonly string mailbox = "";
        private readonly Timer? poll;

        private AppInstance(string? key, bool current)
        {
            IsCurrent = current;
            if (key is null) return;
            mailbox = Path.Combine(Path.GetTempPath(), $"AppInstance-{key}.mailbox");
            if (current)
            {
                Directory.CreateDirectory(mailbox);
                poll = new Timer(_ => Deliver(), null, 100, 100);
            }
        }

        public bool IsCurrent { get; }
        public event EventHandler<AppActivationArguments>? Activated;

        /// <summary>
        /// Each call here makes a new instance with no key, which never polls a mailbox, so its
        /// Activated is never raised. In the Windows App SDK, redirected activations are raised on
        /// the current instance.
        /// </summary>
        public static AppInstance GetCurrent() => new(null, true);

        public AppActivationArguments GetActivatedEventArgs() =>
            AppActivationArguments.From(Environment.GetCommandLineArgs().ElementAtOrDefault(1));

        public static AppInstance FindOrRegisterForKey(string key)
        {
            var file = Path.Combine(Path.GetTempPath(), $"AppInstance-{key}.pid");
            int self = Process.GetCurrentProcess().Id;
            if (int.TryParse(File.Exists(file) ? File.ReadAllText(file) : "", out int owner) && owner != self && Alive(owner))
                return new AppInstance(key, false);
            File.WriteAllText(file, self.ToString());
            return new AppInstance(key, true);
        }

        public AsyncAction RedirectActivationToAsync(AppActivationArguments args)
        {
            var name = Path.Combine(mailbox, Guid.NewGuid().ToString("N"));
            // Only a protocol URI is passed on here, so any other activation reaches the owner as
            // a launch with no data.
            File.WriteAllText(name + ".tmp", (args.Data as IProtocolActivatedEventArgs)?.Uri.OriginalString ?? "");
            File.Move(name + ".tmp", name + ".activation");
            return new AsyncAction(Task.CompletedTask);
        }

        private void Deliver()
        {
            foreach (var file in Directory.GetFiles(mailbox, "*.activation"))
            {
                string argument;
                try
                {
                    argument = File.ReadAllText(file);
                    File.Delete(file);
                }
                catch (IOException) { continue; }
                Activated?.Invoke(this, AppActivationArguments.From(argument));
            }
        }

        private static bool Alive(int id)
        {
            try { return !Process.GetProcessById(id).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface IProtocolActivatedEventArgs
    {
        Uri Uri { get; }
    }

    internal sealed class ProtocolActivatedEventArgs(Uri uri) : IProtocolActivatedEventArgs
    {
        public Uri Uri { get; } = uri;
    }
}

namespace Windows.Foundation
{
    /// <summary>What the WinRT async calls return; AsTask gives the work as a Task.</summary>
    public sealed class AsyncAction(Task task)
    {
        public Task AsTask() => task;
    }
}
