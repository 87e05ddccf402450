using System.Runtime.InteropServices;
using Harbor.Native;

namespace Harbor.Services;

/// <summary>
/// Reserves a strip along one edge of a window's monitor as a shell app bar, so maximized windows
/// stop short of it. The edge is an ABE_* value: the menu bar takes the top, the
/// dock the bottom.
/// </summary>
public sealed class AppBarService(uint edge)
{
    private nint _hwnd;
    private int _thickness;
    private bool _registered;

    /// <summary>The message the shell sends the window about the bar (ABN_* in wParam); 0 until
    /// registered.</summary>
    public int CallbackMessage { get; private set; }

    public void Register(nint hwnd, int thicknessPx)
    {
        _hwnd = hwnd;
        _thickness = thicknessPx;
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = hwnd };
        if (!_registered)
        {
            data.uCallbackMessage = Win32.RegisterWindowMessage("Harbor.AppBar");
            if (Win32.SHAppBarMessage(Win32.ABM_NEW, ref data) == 0)
            {
                Log.Info("The shell refused the app bar");
                return;
            }
            _registered = true;
            CallbackMessage = (int)data.uCallbackMessage;
        }

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        Win32.GetMonitorInfo(Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST), ref info);
        data.uEdge = edge;
        data.rc = info.rcMonitor;
        Fit(ref data.rc, thicknessPx);
        // The shell moves the proposed strip clear of other bars on that edge (the taskbar, say);
        // the thickness is then laid again from the edge it settled on.
        Win32.SHAppBarMessage(Win32.ABM_QUERYPOS, ref data);
        Fit(ref data.rc, thicknessPx);
        Win32.SHAppBarMessage(Win32.ABM_SETPOS, ref data);
    }

    /// <summary>Places the bar again with the last window and thickness, when the shell says
    /// the bars around it changed.</summary>
    public void RequestUpdatePosition()
    {
        if (_registered) Register(_hwnd, _thickness);
    }

    /// <summary>Drops the registration without telling the shell: after Explorer restarts it
    /// no longer knows the bar, and the next Register starts over.</summary>
    public void Forget()
    {
        _registered = false;
        CallbackMessage = 0;
    }

    public void Unregister()
    {
        if (!_registered) return;
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = _hwnd };
        Win32.SHAppBarMessage(Win32.ABM_REMOVE, ref data);
        Forget();
    }

    private void Fit(ref RECT rc, int thickness)
    {
        if (edge == Win32.ABE_TOP) rc.Bottom = rc.Top + thickness;
        else rc.Top = rc.Bottom - thickness;
    }
}
