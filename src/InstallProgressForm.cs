/*
 * Shows a borderless, always-on-top window that first offers a desktop-shortcut choice with
 * Install and Cancel buttons, then turns into a progress display. The buttons close a modal
 * showing with OK or Cancel, and CreateDesktopShortcut reads the choice afterwards.
 * BeginInstallation switches to progress mode, and SetStatus then reports each step. SetStatus
 * repaints and pumps pending messages itself, so new text appears even while long work keeps the
 * UI thread busy.
 */
using System.Runtime.InteropServices;

namespace DraneLia.Desktop;

internal sealed class InstallProgressForm : Form
{
    private readonly Label status;
    private readonly CheckBox desktopShortcut;
    private readonly Button install;
    /// <summary>
    /// Read after the window closes; the box starts checked, so a shortcut is requested unless the
    /// user unticks it.
    /// </summary>
    internal bool CreateDesktopShortcut => desktopShortcut.Checked;

    internal InstallProgressForm()
    {
        Text = "Установка DraneLia";
        Size = new Size(470, 255);
        StartPosition = FormStartPosition.CenterScreen;
        // Without a border there is no system title bar or close box; dragging comes from
        // DragTitleBar and closing from Cancel or Esc.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(13, 18, 30);
        ForeColor = Color.FromArgb(230, 237, 248);
        Font = new Font("Segoe UI", 9.5F);
        TopMost = true;
        ShowInTaskbar = true;

        var topBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.FromArgb(20, 29, 45)
        };
        topBar.Controls.Add(new Label
        {
            Text = "Установка DraneLia",
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11F),
            Location = new Point(20, 14)
        });
        Controls.Add(topBar);

        var icon = new Label
        {
            Text = "✦",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(13, 164, 197),
            Font = new Font("Segoe UI Semibold", 18F),
            Size = new Size(48, 48),
            Location = new Point(22, 68)
        };
        Controls.Add(icon);
        Controls.Add(new Label
        {
            Text = "Плавающие подсказки для собеседований",
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10F),
            Location = new Point(84, 71)
        });
        status = new Label
        {
            Text = "Установить приложение для текущего пользователя",
            AutoSize = true,
            ForeColor = Color.FromArgb(160, 177, 199),
            Location = new Point(84, 99)
        };
        Controls.Add(status);
        desktopShortcut = new CheckBox
        {
            Text = "Создать ярлык на рабочем столе",
            Checked = true,
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 228, 240),
            Location = new Point(24, 145)
        };
        Controls.Add(desktopShortcut);

        // Its DialogResult of OK closes a modal showing of the form when clicked, with no click
        // handler needed.
        install = new Button
        {
            Text = "Установить",
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(12, 174, 205),
            ForeColor = Color.FromArgb(4, 17, 28),
            Font = new Font("Segoe UI Semibold", 9F),
            UseVisualStyleBackColor = false,
            Size = new Size(132, 38),
            Location = new Point(310, 192)
        };
        Controls.Add(install);
        var cancel = new Button
        {
            Text = "Отмена",
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(31, 42, 59),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F),
            UseVisualStyleBackColor = false,
            Size = new Size(100, 38),
            Location = new Point(194, 192)
        };
        Controls.Add(cancel);
        // Enter triggers Install and Esc triggers Cancel.
        AcceptButton = install;
        CancelButton = cancel;
        topBar.MouseDown += DragTitleBar;
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    /// <summary>
    /// Hides the checkbox and every button so nothing can be clicked again mid-install, moves the
    /// status label down into the freed space and shows the form modelessly.
    /// </summary>
    internal void BeginInstallation()
    {
        desktopShortcut.Visible = false;
        install.Visible = false;
        Controls.OfType<Button>().ToList().ForEach(button => button.Visible = false);
        status.Location = new Point(84, 116);
        Show();
        SetStatus("Устанавливаем DraneLia для текущего пользователя…");
    }

    /// <summary>
    /// Refresh paints at once and DoEvents drains queued messages, so the label updates while the
    /// caller holds the UI thread; input is also processed during that call.
    /// </summary>
    internal void SetStatus(string value)
    {
        status.Text = value;
        Refresh();
        Application.DoEvents();
    }

    /// <summary>
    /// Releasing mouse capture and posting a non-client left-button-down on the caption hands the
    /// drag to Windows' own move loop, as if a real title bar were grabbed.
    /// </summary>
    private void DragTitleBar(object? sender, MouseEventArgs args)
    {
        if (args.Button != MouseButtons.Left) return;
        ReleaseCapture();
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION = 0x2;
        SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }
}
