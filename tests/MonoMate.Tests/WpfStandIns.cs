// Test-only stand-ins for the two WPF members that ScanViewModel calls, so that the view model
// compiles by link here, where WPF cannot load. Application.Current is always null, so the view
// model skips its progress updates as it does after shutdown; OpenFolderDialog has no window to
// show, so it always answers as if cancelled.
namespace System.Windows
{
    public sealed class Application
    {
        private Application() { }

        public static Application? Current => null;

        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public void Invoke(Action callback) => callback();
    }
}

namespace Microsoft.Win32
{
    public sealed class OpenFolderDialog
    {
        public string Title { get; set; } = "";
        public string FolderName { get; set; } = "";

        public bool? ShowDialog() => false;
    }
}
