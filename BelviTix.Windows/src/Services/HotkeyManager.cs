using System.Runtime.InteropServices;

namespace BelviTix.Windows.Services;

/// <summary>
/// Registers Ctrl+Shift+D system-wide on a hidden message-only window and raises HotkeyPressed when
/// it fires.
/// </summary>
internal sealed class HotkeyManager : NativeWindow, IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int ModControl = 0x2;
    private const int ModShift = 0x4;
    private const int VkD = 0x44;
    private const int HotkeyId = 0xF170;

    public event Action? HotkeyPressed;

    public HotkeyManager()
    {
        // The handle must exist before registration because the hotkey is bound to this window.
        CreateHandle(new CreateParams { Caption = "" });
        // Registration fails if another program already holds the combination; the window is then
        // released and the constructor throws.
        if (!RegisterHotKey(Handle, HotkeyId, ModControl | ModShift, VkD))
        {
            Dispose();
            throw new InvalidOperationException("Could not register Ctrl+Shift+D hotkey");
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == HotkeyId)
        {
            HotkeyPressed?.Invoke();
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Unregistering must come before the handle is destroyed, since the registration is keyed
        // by this handle and id.
        _ = UnregisterHotKey(Handle, HotkeyId);
        // Mono's X11 driver can destroy only a control's window; this one goes with the display.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            DestroyHandle();
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
