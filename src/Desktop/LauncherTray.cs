/*
 * Shows the process in the Windows notification area through direct shell32 and user32 calls, and
 * routes tray clicks back into the WPF window. The constructor gets the window handle, loads the
 * small icon from the launcher's own executable and builds a WPF context menu. It hooks the
 * window's message loop before adding the icon, so the hook is in place before the shell sends any
 * tray event. Message reacts to the shell's callbacks and to Explorer restarting. Dispose removes
 * the icon, unhooks and frees the icon handle, and a guard makes repeated calls do nothing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace CyroZo.Desktop;

internal sealed class LauncherTray : IDisposable
{
    /// <summary>
    /// This is the message id the shell is told to post tray events with; Message compares incoming
    /// messages against it.
    /// </summary>
    private const int Callback = 0x8000 + 31;
    private readonly HwndSource _source;
    private readonly Action _reveal;
    private readonly ContextMenu _menu;
    /// <summary>
    /// Id of the broadcast Explorer sends when the taskbar is recreated; it is registered by name,
    /// so every process gets the same id.
    /// </summary>
    private readonly uint _taskbarCreated;
    /// <summary>
    /// Kept as a field because the same structure is passed by ref to add the icon again after a
    /// taskbar restart and to remove it in Dispose.
    /// </summary>
    private NotifyIconData _data;
    private bool _disposed;

    internal LauncherTray(Window window, Action reveal, Action exit, Action? chat = null)
    {
        _reveal = reveal;
        // EnsureHandle creates the native window even if it has never been shown, so the tray can
        // be attached to a window that starts hidden.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle)!;
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

        var icon = new nint[1];
        _ = ExtractIconEx(Environment.ProcessPath!, 0, null, icon, 1);
        // ExtractIconEx fills only the small-icon slot here; a zero handle means no icon could be
        // taken from index 0 of the executable.
        if (icon[0] == IntPtr.Zero) throw new Win32Exception("Не удалось загрузить значок Republic.");
        _data = new NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NotifyIconData>(),
            Window = handle,
            Id = 1,
            Flags = 0x0001 | 0x0002 | 0x0004,
            CallbackMessage = Callback,
            Icon = icon[0],
            Tip = "Republic Roleplay",
            Info = "",
            InfoTitle = "",
        };

        _menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        var open = new MenuItem { Header = "Открыть Republic Roleplay" };
        open.Click += (_, _) => reveal();
        var exitItem = new MenuItem { Header = "Выйти" };
        exitItem.Click += (_, _) => exit();
        _menu.Items.Add(open);
        // The voice chat item appears only when a chat callback is supplied.
        if (chat is not null)
        {
            var chatItem = new MenuItem { Header = "Голосовой чат" };
            chatItem.Click += (_, _) => chat();
            _menu.Items.Add(chatItem);
        }
        _menu.Items.Add(new Separator());
        _menu.Items.Add(exitItem);

        _source.AddHook(Message);
        // If the icon cannot be added, Dispose unhooks and destroys the extracted icon before the
        // exception leaves the constructor.
        if (!ShellNotifyIcon(0x00000000, ref _data))
        {
            Dispose();
            throw new Win32Exception("Не удалось добавить Republic в область уведомлений.");
        }
    }

    private nint Message(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // A restarted taskbar has lost the icon, so it is added again from the stored data. If
        // that fails, the window is revealed so the launcher stays reachable. Nothing is re-added
        // once disposal has started.
        if (message == _taskbarCreated && !_disposed && !ShellNotifyIcon(0x00000000, ref _data))
            _reveal();
        if (message == Callback)
        {
            // For this callback, lParam carries the mouse event code: two codes reveal the window
            // and another opens the menu.
            var action = lParam.ToInt32();
            if (action is 0x0202 or 0x0203) _reveal();
            if (action == 0x0205)
            {
                // Official WM_CONTEXTMENU workaround: a hidden owner must be
                // foreground before the native tray menu's first dismiss click.
                _ = SetForegroundWindow(_data.Window);
                _menu.IsOpen = true;
            }
            // Only tray callbacks are marked handled; every other message, including the taskbar
            // broadcast, continues on to WPF.
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Setting the flag first also stops Message from re-adding the icon while or after it is
        // removed.
        if (_disposed) return;
        _disposed = true;
        _menu.IsOpen = false;
        _ = ShellNotifyIcon(0x00000002, ref _data);
        _source.RemoveHook(Message);
        if (_data.Icon != IntPtr.Zero) DestroyIcon(_data.Icon);
    }

    /// <summary>
    /// Field order and the fixed character buffer sizes define the native layout. Size is filled
    /// from the marshalled size so the shell knows which layout it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Timeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Guid;
        public nint BalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)] private static extern bool ShellNotifyIcon(uint operation, ref NotifyIconData data);
    [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)] private static extern uint ExtractIconEx(string file, int index, nint[]? large, nint[] small, uint count);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string message);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
}
