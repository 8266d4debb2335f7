/*
 * Keeps an icon in the notification area that mirrors the runtime. The constructor loads the
 * program's icon, draws a red-dot copy of it, wires the menu and the click handlers, and
 * subscribes to the runtime's state, settings and notification events. Each handler queues its
 * work on the WPF dispatcher instead of touching the icon directly. The last notification shown is
 * kept, so a click on its balloon knows whether to open a meeting or the main window.
 */
using System.Windows;
using Telranex.Core.Output;
using Forms = System.Windows.Forms;

namespace Telranex.App;

/// <summary>
/// The icon in the notification area, shown while the TrayIcon setting is on: a red dot on it
/// while recording, the runtime's notifications as balloons (one about a meeting opens it), and
/// a menu to open the program or quit.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    readonly TelranexRuntime runtime;
    readonly Forms.NotifyIcon icon = new() { Text = "Telranex" };
    readonly System.Drawing.Icon idle, recording;
    AppNotification? shown;

    internal TrayIcon(TelranexRuntime runtime, Action reveal, Action<string, bool> openMeeting, Func<Task> quit)
    {
        this.runtime = runtime;
        using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Telranex;component/Assets/Telranex.ico")).Stream)
            idle = new System.Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
        using (var bitmap = idle.ToBitmap())
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.FillEllipse(System.Drawing.Brushes.Red, bitmap.Width / 2, bitmap.Height / 2, bitmap.Width / 2 - 1, bitmap.Height / 2 - 1);
            recording = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        }
        icon.ContextMenuStrip = new Forms.ContextMenuStrip();
        icon.ContextMenuStrip.Items.Add("Telranex", null, (_, _) => reveal());
        icon.ContextMenuStrip.Items.Add(Core.Localization.Localized.T("Quit", "Esci"), null, async (_, _) => await quit());
        icon.MouseClick += (_, args) => { if (args.Button == Forms.MouseButtons.Left) reveal(); };
        icon.BalloonTipClicked += (_, _) =>
        {
            // A notification with a recording directory opens that meeting; any other
            // notification, or none yet, just reveals the window.
            if (shown?.RecordingDirectory is { } directory) openMeeting(directory, shown.ShowTranscript);
            else reveal();
        };
        runtime.StateChanged += OnChanged;
        runtime.SettingsChanged += OnChanged;
        runtime.Notified += OnNotified;
        // The icon and its visibility match the runtime before any event arrives.
        Refresh();
    }

    /// <summary>
    /// Both events share this handler and ignore their arguments, because Refresh reads the current
    /// state itself.
    /// </summary>
    void OnChanged(object? sender, object args) => Application.Current.Dispatcher.InvokeAsync(Refresh);

    void Refresh()
    {
        icon.Icon = runtime.State.IsRecording ? recording : idle;
        // With the setting off the icon is only hidden; the subscriptions stay active.
        icon.Visible = runtime.Settings.TrayIcon;
    }

    void OnNotified(object? sender, AppNotification notification) => Application.Current.Dispatcher.InvokeAsync(() =>
    {
        shown = notification;
        // The balloon stays for 5000 ms. Any kind other than Error or Warning shows the Info icon.
        icon.ShowBalloonTip(5000, notification.Title, notification.Message, notification.Kind switch
        {
            NotificationKind.Error => Forms.ToolTipIcon.Error,
            NotificationKind.Warning => Forms.ToolTipIcon.Warning,
            _ => Forms.ToolTipIcon.Info
        });
    });

    public void Dispose()
    {
        // Unsubscribing first stops new events from queueing work on an icon that is about to be
        // disposed.
        runtime.StateChanged -= OnChanged;
        runtime.SettingsChanged -= OnChanged;
        runtime.Notified -= OnNotified;
        icon.Visible = false;
        icon.Dispose();
        idle.Dispose();
        recording.Dispose();
    }
}
