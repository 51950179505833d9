/*
 * Makes sure the desktop application is listening on its prompt-image pipe, launching it when
 * needed, without blocking the caller. BeginEnsureReady runs EnsureReady on a background STA
 * thread and keeps its task in the shared startup field under Sync. Callers then poll IsComplete
 * and read GetErrorMessage, where an empty string means ready. EnsureReady probes the pipe and
 * checks for a running process in the current session. If none is running, it finds the install
 * folder in the uninstall registry entries and starts the executable through
 * ExplorerClientLauncher. It then polls the pipe until it answers or the timeout passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PipeBridge
{
    public static class ClientLauncher
    {
        private const string ExecutableName = "NorbeTo.exe";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalroVel";
        /// <summary>
        /// Upper bound for the polling loop in EnsureReady; the timeout message written there
        /// states 30 seconds, so the two must change together.
        /// </summary>
        private const int StartupTimeoutMs = 30000;

        /// <summary>
        /// Guards startup; BeginEnsureReady, IsComplete and GetErrorMessage all read or replace the
        /// task only under this lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until the first BeginEnsureReady call; afterwards it holds the latest attempt,
        /// whose result is an empty string on success or a user-facing error message.
        /// </summary>
        private static Task<string> startup;

        /// <summary>
        /// A single immediate probe with a zero timeout that launches nothing; it returns true only
        /// when a server instance of the pipe accepts a connection right now.
        /// </summary>
        public static bool IsReady()
        {
            return CanConnect(0);
        }

        /// <summary>
        /// Starts a new attempt only when none exists or the previous one has finished, so repeated
        /// calls while one is pending share the same task. A dedicated thread is used because it
        /// must be STA for ExplorerClientLauncher.Start, which throws otherwise.
        /// </summary>
        public static void BeginEnsureReady()
        {
            lock (Sync)
            {
                if (startup == null || startup.IsCompleted)
                {
                    var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // EnsureReady catches exceptions and turns them into a message, so the task
                    // completes with a string rather than faulting.
                    var worker = new Thread(() => completion.SetResult(EnsureReady()))
                    {
                        IsBackground = true,
                        Name = "RalroVel startup"
                    };
                    // Must be set before Start, because the apartment state cannot be changed once
                    // the thread runs.
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                    startup = completion.Task;
                }
            }
        }

        /// <summary>
        /// False when no attempt was ever started, as well as while one is still running.
        /// </summary>
        public static bool IsComplete()
        {
            lock (Sync)
            {
                return startup != null && startup.IsCompleted;
            }
        }

        /// <summary>
        /// Returns an empty string after a successful attempt and the stored error text after a
        /// failed one. While an attempt is pending, or none has started, it returns a fixed
        /// not-completed message, so callers check IsComplete first to tell these cases apart.
        /// </summary>
        public static string GetErrorMessage()
        {
            lock (Sync)
            {
                return startup != null && startup.Status == TaskStatus.RanToCompletion
                    ? startup.Result
                    : "RalroVel startup has not completed.";
            }
        }

        /// <summary>
        /// Returns an empty string once the pipe accepts a connection, and a message otherwise. If
        /// a matching process already runs in this session, it skips the launch and only waits, so
        /// an instance that is still starting up is not launched a second time.
        /// </summary>
        private static string EnsureReady()
        {
            try
            {
                if (IsReady())
                {
                    return string.Empty;
                }

                if (!IsAppRunning())
                {
                    // A null path means no uninstall entry pointed at an existing executable; it
                    // becomes a FileNotFoundException whose message reaches the user.
                    var executablePath = FindInstalledExecutable();
                    if (executablePath == null)
                        throw new FileNotFoundException("Could not find the installed RalroVel application. Please install RalroVel or open it manually and try again.");

                    PluginLogService3ds.Info("AppLauncher", "Starting RalroVel through Windows Explorer.");
                    ExplorerClientLauncher.Start(executablePath);
                }

                // Each pass costs up to about 300 ms (a 200 ms connect attempt plus a 100 ms
                // sleep), so the 30000 ms budget allows roughly a hundred probes.
                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < StartupTimeoutMs)
                {
                    if (CanConnect(200))
                    {
                        PluginLogService3ds.Info("AppLauncher", "RalroVel is ready to receive requests.");
                        return string.Empty;
                    }
                    Thread.Sleep(100);
                }

                throw new TimeoutException("RalroVel did not become ready within 30 seconds. Please check the application and try again.");
            }
            catch (Exception ex)
            {
                PluginLogService3ds.Write("ERROR", "AppLauncher", "Could not prepare RalroVel.", ex);
                // File-not-found and timeout messages are written for the user and passed through.
                // Any other exception, including those thrown by ExplorerClientLauncher.Start,
                // yields the generic advice instead, while the details go to the log.
                return ex is FileNotFoundException || ex is TimeoutException
                    ? ex.Message
                    : "Could not start or connect to RalroVel. Please open the application manually and try again.";
            }
        }

        /// <summary>
        /// Opens an outbound client to the pipe the application serves and closes it at once; a
        /// successful Connect within timeoutMs is the readiness signal. Connect timeouts and pipe
        /// I/O errors map to false, but other exception types are not caught here.
        /// </summary>
        private static bool CanConnect(int timeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(
                    ".", "TorvaTec_AiRenderer_PromptImagePipe", PipeDirection.Out, PipeOptions.None))
                {
                    pipe.Connect(timeoutMs);
                    return true;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks only at processes in the caller's Windows session, so an instance run by another
        /// signed-in user does not count as running.
        /// </summary>
        private static bool IsAppRunning()
        {
            int currentSession;
            using (var currentProcess = Process.GetCurrentProcess())
                currentSession = currentProcess.SessionId;

            // GetProcessesByName expects the process name without its .exe extension.
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExecutableName));
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        if (process.SessionId == currentSession && !process.HasExited)
                            return true;
                    }
                    catch (InvalidOperationException) { /* The process exited while it was being inspected. */ }
                }
                return false;
            }
            finally
            {
                // Each Process returned holds a handle; they are all disposed here, even when the
                // loop returned early.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Searches the per-user hive before the machine hive and, on a 64-bit OS, the 64-bit view
        /// before the 32-bit one. It returns the first executable that exists, or null when none
        /// does. An unreadable entry is logged as a warning and the search moves on.
        /// </summary>
        private static string FindInstalledExecutable()
        {
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };
            var hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };

            foreach (var hive in hives)
            {
                foreach (var view in views)
                {
                    try
                    {
                        using (var registry = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = registry.OpenSubKey(UninstallKey))
                        {
                            var installDirectory = key?.GetValue("InstallLocation") as string;
                            if (string.IsNullOrWhiteSpace(installDirectory))
                                continue;

                            // Stray NULs, spaces and surrounding quotes are trimmed before
                            // environment variables are expanded. Example: a quoted
                            // %LocalAppData%-based value becomes an unquoted absolute path, while
                            // a result that is still relative is skipped.
                            installDirectory = Environment.ExpandEnvironmentVariables(installDirectory.Trim('\0', ' ', '"'));
                            if (!Path.IsPathRooted(installDirectory))
                                continue;

                            // Manually built installations may record their root directory while the
                            // Squirrel launcher lives in the installer's current subdirectory.
                            foreach (var candidate in new[]
                            {
                                Path.Combine(installDirectory, "current", ExecutableName),
                                Path.Combine(installDirectory, ExecutableName)
                            })
                            {
                                // The current subdirectory is tried before the root, so when both
                                // hold the executable the one under current wins.
                                if (File.Exists(candidate))
                                    return Path.GetFullPath(candidate);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLogService3ds.Write("WARN", "AppLauncher", "Could not read a RalroVel installation entry.", ex);
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Runs a launch from the user's Explorer.exe process so the new application is created
    /// as an ordinary child of the desktop, just like a double-click.
    /// </summary>
    internal static partial class ExplorerClientLauncher
    {
        private const int DesktopLocation = 0;
        /// <summary>
        /// Used below: DesktopWindow as the window class and NeedDispatch as the options for
        /// FindWindowSW, BackgroundView as the view aspect for GetItemObject, and ShowNormal as the
        /// show argument of ShellExecute.
        /// </summary>
        private const int DesktopWindow = 8;
        private const int NeedDispatch = 1;
        private const uint BackgroundView = 0;
        private const int ShowNormal = 1;

        /// <summary>
        /// Walks from the shell window list to the desktop window, then to its IShellBrowser, the
        /// active view and that view's background automation object. That object's Application
        /// provides ShellExecute, which runs the executable with its own folder as the working
        /// directory. Each step uses the previous result, so a failure at any step throws out of
        /// the method.
        /// </summary>
        internal static void Start(string executablePath)
        {
            // BeginEnsureReady's worker thread is set to STA to pass this check.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("The desktop launcher requires an STA thread.");

            IShellWindows shellWindows = null;
            object desktopWindow = null;
            IShellBrowser browser = null;
            IShellView view = null;
            IShellFolderViewDual folderView = null;
            IShellDispatch2 shell = null;

            try
            {
                shellWindows = (IShellWindows)new ShellWindows();
                // Passed by reference and marshalled as a VARIANT, like root; hwnd receives a
                // window handle that is not used further.
                object empty = 0;
                object root = null;
                int hwnd;
                desktopWindow = shellWindows.FindWindowSW(
                    ref empty, ref root, DesktopWindow, out hwnd, NeedDispatch);

                if (desktopWindow == null)
                    throw new InvalidOperationException("Windows Explorer's desktop is unavailable. Open RalroVel manually and try again.");

                var service = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
                var iid = typeof(IShellBrowser).GUID;
                // Asks the desktop window object, as a service provider, for an IShellBrowser,
                // using that interface's GUID from its ComImport attribute.
                browser = (IShellBrowser)((IShellServiceProvider)desktopWindow).QueryService(ref service, ref iid);

                view = browser.QueryActiveShellView();
                var dispatchId = new Guid("00020400-0000-0000-C000-000000000046");
                // The view's background object is requested as IDispatch; the cast to the
                // folder-view interface goes through COM QueryInterface.
                folderView = (IShellFolderViewDual)view.GetItemObject(BackgroundView, ref dispatchId);
                shell = (IShellDispatch2)folderView.Application;

                shell.ShellExecute(
                    executablePath,
                    string.Empty,
                    Path.GetDirectoryName(executablePath),
                    "open",
                    ShowNormal);
            }
            finally
            {
                // Objects are released in reverse order of acquisition. Release skips nulls, so a
                // failure partway through frees only the objects obtained so far.
                Release(shell);
                Release(folderView);
                Release(view);
                Release(browser);
                Release(desktopWindow);
                Release(shellWindows);
            }
        }

        /// <summary>
        /// Drops the runtime callable wrapper's reference now instead of leaving the shell object
        /// alive until garbage collection.
        /// </summary>
        private static void Release(object instance)
        {
            if (instance != null)
                Marshal.ReleaseComObject(instance);
        }

        [ComImport]
        [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        private interface IShellWindows
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW(
                [MarshalAs(UnmanagedType.Struct)] ref object location,
                [MarshalAs(UnmanagedType.Struct)] ref object root,
                int windowClass,
                out int hwnd,
                int options);
        }

        [ComImport]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellServiceProvider
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(
                ref Guid service,
                ref Guid requestedInterface);
        }

        [ComImport]
        [Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// Calls go through the vtable, so every method before QueryActiveShellView must stay
            /// declared in this order. The parameterless stubs only hold their slots and must not
            /// be called.
            /// </summary>
            void GetWindow();
            void ContextSensitiveHelp();
            void InsertMenusSB();
            void SetMenuSB();
            void RemoveMenusSB();
            void SetStatusTextSB();
            void EnableModelessSB();
            void TranslateAcceleratorSB();
            void BrowseObject();
            void GetViewStateStream();
            void GetControlWindow();
            void SendControlMsg();
            IShellView QueryActiveShellView();
        }

        [ComImport]
        [Guid("000214E3-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            /// <summary>
            /// Slot placeholders as in IShellBrowser; they keep GetItemObject at its vtable
            /// position and must not be called.
            /// </summary>
            void GetWindow();
            void ContextSensitiveHelp();
            void TranslateAccelerator();
            void EnableModeless();
            void UIActivate();
            void Refresh();
            void CreateViewWindow();
            void DestroyViewWindow();
            void GetCurrentInfo();
            void AddPropertySheetPages();
            void SaveViewState();
            void SelectItem();

            /// <summary>
            /// Interop turns a failing HRESULT into an exception and returns the interface pointer
            /// from the native out parameter as the result.
            /// </summary>
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(
                uint viewAspect,
                ref Guid requestedInterface);
        }

        [ComImport]
        [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        private interface IShellFolderViewDual
        {
            object Application
            {
                [return: MarshalAs(UnmanagedType.IDispatch)]
                get;
            }
        }

        [ComImport]
        [Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        private interface IShellDispatch2
        {
            /// <summary>
            /// Each argument after file is marshalled as a VARIANT; Start passes an empty string
            /// for the arguments and the directory, verb and show value this way.
            /// </summary>
            void ShellExecute(
                [MarshalAs(UnmanagedType.BStr)] string file,
                [MarshalAs(UnmanagedType.Struct)] object arguments,
                [MarshalAs(UnmanagedType.Struct)] object directory,
                [MarshalAs(UnmanagedType.Struct)] object operation,
                [MarshalAs(UnmanagedType.Struct)] object show);
        }
    }
}
