using System.Runtime.InteropServices;

namespace PipeBridge
{
    internal static partial class ExplorerClientLauncher
    {
        /// <summary>
        /// The Windows Shell's ShellWindows coclass (CLSID_ShellWindows): <c>new ShellWindows()</c>
        /// creates the COM object that Start casts to IShellWindows. Where there is no COM (Mono on
        /// Linux), creating it throws and EnsureReady reports that RalroVel could not be started.
        /// </summary>
        [ComImport]
        [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
        private class ShellWindows
        {
        }
    }
}
