/*
 * Wraps the user32 and dwmapi window calls and the DXGI output enumeration used to list and check
 * capture targets. The capture providers call the public P/Invoke methods directly, together with
 * the constants declared here. Bounds prefers DWM's frame bounds and falls back to GetWindowRect.
 * TryActivateProcessWindow restores a minimized main window before bringing it to the foreground.
 * GetOutputs creates a DXGI factory, walks adapters and then their outputs by index until a call
 * fails, keeps the outputs attached to the desktop, and releases every COM object it received in
 * finally blocks.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// The Windows calls behind display and window capture and bringing a host window forward:
/// user32, dwmapi and the DXGI output list (the adapter and output indices that desktop
/// duplication takes).
/// </summary>
internal static class CaptureInterop
{
    /// <summary>
    /// GetWindow command that returns the owner; CaptureWindowProvider drops any window whose owner
    /// is nonzero.
    /// </summary>
    public const int GwOwner = 4;
    /// <summary>
    /// The negative index selects the extended style in GetWindowLongPtr.
    /// </summary>
    public const int GwlExStyle = -20;
    public const long WsExToolWindow = 0x80;
    /// <summary>
    /// DWM attribute ids: 9 fills a Rect, and 14 fills an int that is nonzero while the window is
    /// cloaked.
    /// </summary>
    public const int DwmwaExtendedFrameBounds = 9;
    public const int DwmwaCloaked = 14;
    /// <summary>
    /// ShowWindow command that restores a minimized window.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// Sequential layout matches the native RECT of four 32-bit ints, so width is Right - Left and
    /// height is Bottom - Top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    public delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint window, int command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint window);

    /// <summary>
    /// maxCount includes the terminating null; the return value is the number of characters copied
    /// without it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, char[] text, int maxCount);

    /// <summary>
    /// Returns the thread id, which is 0 for an invalid handle; the process id comes back through
    /// the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// The two overloads of one export differ only in the out type; size must be that type's byte
    /// size, and a return of 0 is success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out Rect value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    /// <summary>
    /// The window's visible frame (without the invisible resize border), else its window rect.
    /// </summary>
    public static Rect Bounds(nint window)
    {
        // rect is overwritten only when the DWM call fails; on success it keeps DWM's bounds.
        if (DwmGetWindowAttribute(window, DwmwaExtendedFrameBounds, out Rect rect, Marshal.SizeOf<Rect>()) != 0)
            GetWindowRect(window, out rect);
        return rect;
    }

    /// <summary>
    /// Restores and brings forward the main window of a process; false when there is none or it
    /// cannot be reached (also off Windows).
    /// </summary>
    public static bool TryActivateProcessWindow(int? processId)
    {
        // A null processId and any non-Windows OS both return false before any process lookup.
        if (processId is not { } id || !OperatingSystem.IsWindows())
            return false;
        try
        {
            using var process = Process.GetProcessById(id);
            var window = process.MainWindowHandle;
            // MainWindowHandle is 0 when the process has no main window.
            if (window == 0)
                return false;
            // A minimized window is restored first, so the window that is brought forward is also
            // shown.
            if (IsIconic(window))
                ShowWindow(window, SwRestore);
            // Returns SetForegroundWindow's result, which can be false even though the window
            // exists.
            return SetForegroundWindow(window);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The process has exited.
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DxgiOutputDesc
    {
        /// <summary>
        /// 32 UTF-16 characters held inline, matching the fixed WCHAR array of the native
        /// descriptor.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        /// <summary>
        /// In pixels of the virtual desktop, which can be negative for a monitor left of or above
        /// the primary one.
        /// </summary>
        public Rect DesktopCoordinates;
        /// <summary>
        /// The native BOOL is four bytes, so an int is used here instead of bool.
        /// </summary>
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    // The COM interfaces list every method in vtable order; only the ones called have real
    // signatures.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDxgiFactory1
    {
        /// <summary>
        /// Removing or reordering these placeholders would move EnumAdapters1 onto a different
        /// native vtable slot.
        /// </summary>
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation(); void CreateSwapChain(); void CreateSoftwareAdapter();
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, which lets the loops stop on a
        /// negative value.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint index, out IDxgiAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDxgiAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int EnumOutputs(uint index, out IDxgiOutput output);
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDxgiOutput
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int GetDesc(out DxgiOutputDesc description);
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    /// <summary>
    /// Every output attached to the desktop, with its adapter and output index. Enumeration ends
    /// at the first failure (DXGI_ERROR_NOT_FOUND past the last one).
    /// </summary>
    public static List<(int Adapter, int Output, DxgiOutputDesc Description)> GetOutputs()
    {
        var outputs = new List<(int, int, DxgiOutputDesc)>();
        var iid = typeof(IDxgiFactory1).GUID;
        // A failing HRESULT is thrown as an exception here, before any enumeration starts.
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref iid, out var created));
        var factory = (IDxgiFactory1)created;
        try
        {
            // For example, with two adapters of one output each, the indices (0,0) and (1,0) are
            // found, and the failure at adapter 2 ends the loop.
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter) >= 0; a++)
            {
                try
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out var output) >= 0; o++)
                    {
                        try
                        {
                            // An output that is skipped still uses its index, so the stored index
                            // always matches what DXGI enumerates.
                            if (output.GetDesc(out var description) == 0 && description.AttachedToDesktop != 0)
                                outputs.Add(((int)a, (int)o, description));
                        }
                        finally
                        {
                            // Each output is released even when GetDesc throws, and the same holds
                            // for the adapter and factory below.
                            Marshal.ReleaseComObject(output);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(adapter);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(factory);
        }
        // Empty when the first adapter call already fails.
        return outputs;
    }
}
