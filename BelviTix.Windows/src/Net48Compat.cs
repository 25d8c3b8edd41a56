using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The few .NET 8 APIs that the app calls and .NET Framework 4.8 lacks, so the other files stay
/// as written for .NET 8.
/// </summary>
internal enum HighDpiMode
{
    SystemAware,
}

internal static class Net48Compat
{
    private const int EmSetCueBanner = 0x1501;
    private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(Application)
    {
        /// <summary>
        /// System awareness is what SetProcessDPIAware gives on Windows; Mono has no DPI modes.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => OnWindows && SetProcessDPIAware();
    }

    extension(TextBox box)
    {
        /// <summary>
        /// Windows draws it as the box's cue banner, sent again whenever the handle is recreated;
        /// Mono's text box has none.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                if (!OnWindows)
                    return;
                box.HandleCreated += (_, _) => SendMessage(box.Handle, EmSetCueBanner, (IntPtr)1, value);
                if (box.IsHandleCreated)
                    SendMessage(box.Handle, EmSetCueBanner, (IntPtr)1, value);
            }
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new StringBuilder();
            var start = 0;
            int at;
            while ((at = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(WebSocket socket)
    {
        public Task SendAsync(byte[] buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            socket.SendAsync(new ArraySegment<byte>(buffer), messageType, endOfMessage, cancellationToken);

        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
