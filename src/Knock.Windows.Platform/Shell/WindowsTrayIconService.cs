using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace Knock.Windows.Platform.Shell;

/// <summary>
/// The Knock notification-area icon: a left click asks to show Knock, a right click opens its menu.
/// </summary>
public sealed class WindowsTrayIconService : IDisposable
{
    private const int ApplicationIconId = 32512;
    private readonly string _initialTooltip;
    private readonly bool _isDebug;
    private readonly Func<bool> _isIdlePredicate;
    private readonly Func<string> _statusTextProvider;
    private readonly Func<string?> _usernameProvider;
    private TrayIcon? _trayIcon;

    public WindowsTrayIconService(
        string tooltip,
        bool isDebug,
        Func<bool> isIdlePredicate,
        Func<string> statusTextProvider,
        Func<string?> usernameProvider)
    {
        _initialTooltip = tooltip;
        _isDebug = isDebug;
        _isIdlePredicate = isIdlePredicate ?? throw new ArgumentNullException(nameof(isIdlePredicate));
        _statusTextProvider = statusTextProvider ?? throw new ArgumentNullException(nameof(statusTextProvider));
        _usernameProvider = usernameProvider ?? throw new ArgumentNullException(nameof(usernameProvider));
    }

    public event EventHandler? ShowRequested;

    public event EventHandler<TrayMenuCommandEventArgs>? MenuCommandInvoked;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_trayIcon?.IsDisposed == true, this);
        if (_trayIcon is not null)
        {
            return;
        }

        var trayIcon = new TrayIcon("Knock")
        {
            ToolTip = _initialTooltip,
            Icon = LoadIconW(IntPtr.Zero, ApplicationIconId),
        };
        trayIcon.MessageWindow.MouseEventReceived += MessageWindow_MouseEventReceived;
        trayIcon.Create();
        _trayIcon = trayIcon;
    }

    public void UpdateTooltip(string tooltip)
    {
        if (_trayIcon is { IsCreated: true } trayIcon)
        {
            trayIcon.UpdateToolTip(tooltip);
        }
    }

    public void Dispose()
    {
        var trayIcon = _trayIcon;
        _trayIcon = null;
        if (trayIcon is null)
        {
            return;
        }

        trayIcon.MessageWindow.MouseEventReceived -= MessageWindow_MouseEventReceived;
        trayIcon.Dispose();
    }

    private void MessageWindow_MouseEventReceived(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        if (e.MouseEvent is MouseEvent.IconLeftMouseUp)
        {
            ShowRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.MouseEvent is MouseEvent.IconRightMouseUp && _trayIcon is { } trayIcon)
        {
            trayIcon.SetFocus();
            BuildMenu().Show(trayIcon.WindowHandle, e.Point.X, e.Point.Y);
        }
    }

    private PopupMenu BuildMenu()
    {
        var menu = new PopupMenu();
        menu.Items.Add(new PopupMenuItem { Text = _statusTextProvider(), Enabled = false });
        menu.Items.Add(new PopupMenuSeparator());
        menu.Items.Add(Item("Open Knock", TrayMenuCommand.Open));
        menu.Items.Add(Item("Settings", TrayMenuCommand.Settings));
        if (!string.IsNullOrWhiteSpace(_usernameProvider()))
        {
            menu.Items.Add(Item("Copy username", TrayMenuCommand.CopyUsername));
        }

        if (_isDebug && _isIdlePredicate())
        {
            menu.Items.Add(Item("Preview invitation", TrayMenuCommand.Preview));
        }

        menu.Items.Add(new PopupMenuSeparator());
        menu.Items.Add(Item("Exit", TrayMenuCommand.Exit));
        return menu;
    }

    private PopupMenuItem Item(string text, TrayMenuCommand command) =>
        new(text, (_, _) => MenuCommandInvoked?.Invoke(this, new TrayMenuCommandEventArgs(command)));

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr LoadIconW(IntPtr instance, nint iconName);
}
