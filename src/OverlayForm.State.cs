/*
 * The overlay's state, the Win32 codes and imports it uses, and the helpers the other parts call:
 * the look of its buttons and labels, dragging and section grips, rounded corners, the interface
 * language, the settings file and the start-with-Windows entry. Messages from the transcriber
 * reach Accept on the UI thread through HandleStandaloneMessage.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace DraneLia.Desktop;

internal sealed partial class OverlayForm
{
    /// <summary>
    /// Both gaps are in milliseconds: 1800 is 1.8 seconds and 3000 is 3 seconds.
    /// </summary>
    private const long TranscriptMergeGapMs = 1800;
    private const long FluxTranscriptMergeGapMs = 3000;
    /// <summary>
    /// The id passed to RegisterHotKey and UnregisterHotKey for this window. Windows hands the same
    /// id back in the wParam of WM_HOTKEY, so registering and unregistering must use this one
    /// value.
    /// </summary>
    private const int HotKeyId = 0x4C31;
    /// <summary>
    /// The display affinity for SetWindowDisplayAffinity that leaves the window out of screen
    /// captures while it still shows on the monitor.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x11;
    /// <summary>
    /// Win32 window message numbers. WmNcLButtonDown is the one DragDialog sends to start the
    /// system's move loop.
    /// </summary>
    private const int WmNcHitTest = 0x84;
    private const int WmNcLButtonDown = 0xA1;
    private const int WmNcLButtonUp = 0xA2;
    private const int WmMouseMove = 0x200;
    private const int WmLButtonDown = 0x201;
    private const int WmLButtonUp = 0x202;
    private const int WmCaptureChanged = 0x215;
    private const int WmHotKey = 0x312;
    /// <summary>
    /// Hit-test results as WM_NCHITTEST returns them. HtCaption makes the system treat a point as
    /// title bar, and each other code stands for the matching resize border or corner.
    /// </summary>
    private const int HtCaption = 2;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    private const int MaxRecentQuestions = 40;

    /// <summary>
    /// The settings file sits in a folder under the per-user local application data folder.
    /// SaveSettings creates that folder when it is missing.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneLia", "settings.json");
    /// <summary>
    /// The per-user Run key under HKEY_CURRENT_USER, whose values Windows runs as commands when the
    /// user signs in.
    /// </summary>
    private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Section grips that only resize. AttachDragToFreeSurface skips each one together with
    /// everything inside it, so pressing on a grip never moves the window.
    /// </summary>
    private readonly HashSet<Control> _resizeGrips;
    /// <summary>
    /// Controls that already have drag handlers. AttachDrag checks this set so a second call cannot
    /// stack handlers, which would move the window twice for each mouse step.
    /// </summary>
    private readonly HashSet<Control> _dragSurfaces = new();
    private readonly System.Windows.Forms.Timer _captureTimer;
    private readonly System.Windows.Forms.Timer _balanceSyncTimer;
    private readonly Dictionary<Control, string> _uiSourceTexts;
    private readonly List<RecentQuestion> _recentQuestions;
    private List<DesktopKnowledgeItem> _knowledgeCache;
    private string _accountEmail;
    private bool _minimizeToTray;
    private bool _hideFromCapture;
    private bool _alwaysOnTop;
    private bool _captureProtectionEnabled;
    private bool _technicalMode;
    private string _uiLanguage;
    private string _outputLanguage;
    private string _translationLanguage;
    private string _recognitionLanguage;
    private uint _hideHotkeyModifiers;
    private Keys _hideHotkeyKey;
    private string _hideHotkeyLabel;
    private int _answerCardHeight;
    private int _answerWidth;
    private int _knowledgePanelWidth;
    private int _knowledgePanelHeight;
    private int _questionHeight;
    private int _questionWidth;
    private int _translationPanelHeight;
    private int _translationWidth;
    private int _answerDragY = int.MinValue;
    private bool _editingSection;
    private bool _hintFocusMode;
    private bool _knowledgeVisibleBeforeHintFocus;
    /// <summary>
    /// While _hintFocusMode is set, SaveSettings stores these bounds instead of the current ones.
    /// </summary>
    private Rectangle _windowBoundsBeforeHintFocus;
    /// <summary>
    /// AttachDrag's move handler does nothing while this is true, so a window resize and a drag
    /// never both change Location.
    /// </summary>
    private bool _resizing;
    private ResizeEdges _resizeEdges;
    private Point _resizeStartCursor;
    private Rectangle _resizeStartBounds;
    private bool _hiddenByUser;
    private bool _allowClose;
    private bool _shutdownInProgress;

    private Panel? _mainRoot;
    private Action? _layoutHeaderButtons;
    /// <summary>
    /// Every section grip calls this after each resize step. The null-conditional call means a grip
    /// that fires before this is assigned only changes the size value.
    /// </summary>
    private Action? _layoutSections;
    private Label? _headerAccountSummary;
    private Button _accountButton;
    private Label _callStatus;
    private Label _captureTimeLabel;
    private Button? _captureButton;
    private Button _knowledgeButton;
    private Panel _knowledgePanel;
    private Label _knowledgeHeading;
    private FlowLayoutPanel _knowledgeList;
    private Panel _knowledgeWidthGrip;
    private Panel _knowledgeHeightGrip;
    private Button _questionHistoryButton;
    private RichTextBox _question;
    private Panel _questionResizeGrip;
    private Panel _questionWidthGrip;
    private Button _translationToggle;
    private Button _translationLanguageButton;
    private RichTextBox _translatedQuestion;
    private Panel _translationResizeGrip;
    private Panel _translationWidthGrip;
    private Panel _answerCard;
    private Panel _answerResizeGrip;
    private Panel _answerWidthGrip;
    private Button _promptLanguageButton;
    private Button _technicalModeButton;
    private Button _expandHintButton;
    private RichTextBox _answer;
    private Label _protectionStatus;
    private Label _shortcutLabel;
    private NotifyIcon _trayIcon;
    private Label? _accountBalanceLabel;
    private Label? _accountWalletLabel;

    private SystemAudioTranscriber? _standaloneAudio;
    private string? _standaloneSessionId;
    private string _standaloneTranscript;
    private RecentQuestion? _standaloneCurrentHistoryEntry;
    private int _standaloneHintGeneration;
    private bool _captureSessionTracked;
    private bool _captureIsBillable;
    private bool _captureIsUnlimited;
    private int _captureLastSyncedBalanceMinutes;
    private long _captureStartBalanceSeconds;
    private DateTimeOffset _captureStartedAt;
    private int _fluxCurrentTurnIndex;
    private string _fluxCurrentTurnTranscript;
    private string _fluxCommittedTranscript;
    private string _fluxLastHintTranscript;
    private DateTimeOffset? _fluxLastTurnEndedAt;
    private bool _translationVisible;
    private bool _translationWorkerRunning;
    private string? _pendingTranslationQuestion;
    private bool _pendingTranslationImmediate;
    private string _lastTranslationRequestQuestion;
    private DateTimeOffset _lastTranslationRequestAt;

    /// <summary>
    /// Sequential layout matches the Win32 RECT of four ints, so GetWindowRect can fill it
    /// directly. Right and Bottom are edge coordinates, not sizes: width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll")] private static extern IntPtr SetCursor(IntPtr cursor);
    [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr instance, int cursorName);
    /// <summary>
    /// SetCapture sends all mouse input to the window even when the cursor leaves it.
    /// ReleaseCapture ends that, and DragDialog calls it first so the system's move loop can take
    /// the mouse.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr SetCapture(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    /// <summary>
    /// SendMessage waits until the message is handled. For the caption press in DragDialog, it
    /// returns only after the system's move loop ends when the button is released.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    /// <summary>
    /// RegisterHotKey returns false if the key combination is already taken. Otherwise Windows
    /// posts WM_HOTKEY to the window each time the combination is pressed.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// The transcriber's callback, called from worker threads with anonymous objects. Each is read
    /// back as an OverlayPayload and handed to Accept on the UI thread.
    /// </summary>
    private void HandleStandaloneMessage(object message)
    {
        // The message is an anonymous object whose type cannot be named here, so it is serialized
        // and read back. Properties map onto OverlayPayload by name, ignoring case; unmatched ones
        // are dropped and missing ones keep their defaults. This runs on the caller's worker
        // thread.
        var payload = JsonSerializer.Deserialize<OverlayPayload>(
            JsonSerializer.Serialize(message),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON null gives a null payload. A disposed window, or one without a handle, cannot
        // take BeginInvoke, so the message is dropped.
        if (payload is null || IsDisposed || !IsHandleCreated) return;
        try
        {
            // From a worker thread, BeginInvoke queues Accept for the UI thread and returns at
            // once, so the transcriber is not held up. Queued calls run in the order they were
            // posted. On the UI thread, Accept runs directly.
            if (InvokeRequired) BeginInvoke(new Action(() => Accept(payload)));
            else Accept(payload);
        }
        catch (InvalidOperationException)
        {
            // The window closed between the check and the call.
        }
    }

    /// <summary>
    /// A dark flat header button, 34 pixels high with the width given by the caller. TabStop is
    /// off, so Tab skips it.
    /// </summary>
    private Button CreateHeaderButton(string text, int width)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(width, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 29, 45),
            ForeColor = Color.FromArgb(230, 237, 248),
            Font = new Font("Segoe UI Semibold", 10f),
            UseVisualStyleBackColor = false,
            TabStop = false,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(42, 54, 75);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 42, 62);
        return button;
    }

    /// <summary>
    /// A flat accent-coloured button with no border, at the location and size the caller gives.
    /// </summary>
    private Button CreateDialogButton(string text, Point location, Size size)
    {
        var button = new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(12, 174, 205),
            ForeColor = Color.FromArgb(4, 17, 28),
            Font = new Font("Segoe UI Semibold", 9f),
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// AutoSize is off, so the caller must set the label's size. The transparent back lets the
    /// parent's colour show through.
    /// </summary>
    private static Label CreateSectionLabel(string text, Color color) => new()
    {
        Text = text,
        AutoSize = false,
        ForeColor = color,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI Semibold", 8f),
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// A dialog's title bar hands the drag to the system's own move loop, as InstallProgressForm
    /// does.
    /// </summary>
    private void DragDialog(object? sender, MouseEventArgs args)
    {
        // Only a left press counts, and only when the sender sits on a form; otherwise nothing
        // happens.
        if (args.Button != MouseButtons.Left || (sender as Control)?.FindForm() is not { } dialog) return;
        // Capture taken by the control on mouse down is released first. The faked non-client press
        // on the caption then starts the system move loop, which follows the mouse until release.
        ReleaseCapture();
        SendMessage(dialog.Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
    }

    /// <summary>
    /// Pressing the left button on the control and moving drags the whole window. The grabbed
    /// point stays under the cursor because the control moves with the window. Each control is
    /// attached once.
    /// </summary>
    private void AttachDrag(Control control)
    {
        if (!_dragSurfaces.Add(control)) return;
        // Each call has its own grab, shared only by that control's two handlers.
        var grab = Point.Empty;
        control.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) grab = e.Location; };
        control.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || _resizing) return;
            // e is relative to the control, so e minus grab is how far the cursor has moved since
            // the press. Example: grab (10,5) and cursor now at (14,5) moves the window 4 pixels
            // right. The control moves with it, so the cursor is back at (10,5) in control
            // coordinates for the next step.
            Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
        };
    }

    /// <summary>
    /// Every panel and plain label under root drags the window too; the section grips in
    /// _resizeGrips only resize.
    /// </summary>
    private void AttachDragToFreeSurface(Control root)
    {
        // This recurses through the whole control tree under root.
        foreach (Control child in root.Controls)
        {
            // Skipping a grip also skips its subtree, because the recursion below is not reached.
            if (_resizeGrips.Contains(child)) continue;
            // LinkLabel derives from Label, so it is excluded by name. A panel and the labels
            // inside it each get their own handlers.
            if (child is Panel or (Label and not LinkLabel)) AttachDrag(child);
            AttachDragToFreeSurface(child);
        }
    }

    /// <summary>
    /// Dragging the grip passes the cursor's movement since the last step (horizontal or
    /// vertical) to resize, lays the sections out again and, on release, keeps the new sizes.
    /// </summary>
    private void AttachSectionResizeGrip(Control grip, Action<int> resize, bool horizontal)
    {
        // last holds a screen position from Cursor.Position rather than grip coordinates. The grip
        // itself moves when the layout changes, so positions relative to it would shift under the
        // cursor.
        var last = Point.Empty;
        grip.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) last = Cursor.Position; };
        grip.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var current = Cursor.Position;
            // Example: a horizontal grip with last X 500 and current X 512 passes 12 to resize.
            // Moving left gives a negative delta.
            var delta = horizontal ? current.X - last.X : current.Y - last.Y;
            // Motion along the other axis gives zero and causes no layout. last advances only when
            // a delta is used.
            if (delta == 0) return;
            last = current;
            resize(delta);
            _layoutSections?.Invoke();
        };
        // This saves on the release of any mouse button, not just the left one.
        grip.MouseUp += (_, _) => SaveSettings();
    }

    private void ApplyRoundedCorners()
    {
        // A minimized window or one with zero size is skipped, since the corner arcs would not
        // fit.
        if (WindowState == FormWindowState.Minimized || Width <= 0 || Height <= 0) return;
        // Each corner is a quarter arc in a 36 by 36 box. Consecutive arcs in one figure are
        // joined by straight lines, forming the edges. Example: in a 400 by 300 window, the
        // top-right box starts at x 364.
        const int radius = 18;
        using var path = new GraphicsPath();
        path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
        path.AddArc(Width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
        path.AddArc(Width - radius * 2, Height - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(0, Height - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        // The old region is disposed only after the new one is assigned, so the form never holds a
        // disposed region.
        var old = Region;
        Region = new Region(path);
        old?.Dispose();
    }

    /// <summary>
    /// Hides the answer card's buttons that no longer fit beside its heading once the card has
    /// been narrowed with its grip.
    /// </summary>
    private void UpdateAnswerPromptVisualState()
    {
        // Example: at width 250 only the expand button shows, and below 200 both are hidden.
        var width = _answerCard.Width;
        _technicalModeButton.Visible = width >= 280;
        _expandHintButton.Visible = width >= 200;
    }

    /// <summary>
    /// Maps the UI culture's two-letter code: uk stays uk; ru, be and kk give ru; anything else
    /// gives en. For example, de-DE gives "de" and so en.
    /// </summary>
    private static string DetectWindowsLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
    {
        "uk" => "uk",
        "ru" or "be" or "kk" => "ru",
        _ => "en"
    };

    /// <summary>
    /// Settings kept in one JSON file: every value the settings dialog and the quick buttons
    /// change, the window bounds and the section sizes.
    /// </summary>
    private sealed record OverlaySettings(
        double Opacity, bool MinimizeToTray, bool HideFromCapture, bool AlwaysOnTop,
        string UiLanguage, string OutputLanguage, string TranslationLanguage, string RecognitionLanguage,
        uint HotkeyModifiers, Keys HotkeyKey, string HotkeyLabel, bool TechnicalMode, Rectangle Bounds,
        int AnswerCardHeight, int AnswerWidth, int KnowledgePanelWidth, int KnowledgePanelHeight,
        int QuestionHeight, int QuestionWidth, int TranslationPanelHeight, int TranslationWidth);

    /// <summary>
    /// A missing file, or a read or parse failure, returns early and leaves every field as it was.
    /// </summary>
    private void LoadSettings()
    {
        OverlaySettings? settings;
        try
        {
            if (!File.Exists(SettingsPath)) return;
            settings = JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(SettingsPath));
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return;
        }
        // A file that holds the JSON literal null deserializes to null.
        if (settings is null) return;
        // Example: a saved 0.2 becomes 0.45, and 1.3 becomes 1.0.
        Opacity = Math.Clamp(settings.Opacity, 0.45, 1.0);
        _minimizeToTray = settings.MinimizeToTray;
        _hideFromCapture = settings.HideFromCapture;
        _alwaysOnTop = settings.AlwaysOnTop;
        // Only TopMost is applied to the window here. The capture and tray flags are just stored
        // by this method.
        TopMost = _alwaysOnTop;
        // Values are taken as they are. A property missing from the file gets its constructor
        // default, which is null for strings and 0 for sizes.
        _uiLanguage = settings.UiLanguage;
        _outputLanguage = settings.OutputLanguage;
        _translationLanguage = settings.TranslationLanguage;
        _recognitionLanguage = settings.RecognitionLanguage;
        _hideHotkeyModifiers = settings.HotkeyModifiers;
        _hideHotkeyKey = settings.HotkeyKey;
        _hideHotkeyLabel = settings.HotkeyLabel;
        _technicalMode = settings.TechnicalMode;
        _answerCardHeight = settings.AnswerCardHeight;
        _answerWidth = settings.AnswerWidth;
        _knowledgePanelWidth = settings.KnowledgePanelWidth;
        _knowledgePanelHeight = settings.KnowledgePanelHeight;
        _questionHeight = settings.QuestionHeight;
        _questionWidth = settings.QuestionWidth;
        _translationPanelHeight = settings.TranslationPanelHeight;
        _translationWidth = settings.TranslationWidth;
        // A saved rectangle smaller than MinimumSize in either dimension is ignored. For example,
        // an empty 0 by 0 rectangle keeps the current bounds.
        if (settings.Bounds.Width >= MinimumSize.Width && settings.Bounds.Height >= MinimumSize.Height)
            Bounds = settings.Bounds;
    }

    private void SaveSettings()
    {
        // In hint focus mode, the bounds from before focus are saved. A normal window saves
        // Bounds. A minimized or maximized window saves RestoreBounds, its normal-state rectangle,
        // so a maximized window keeps its restore size.
        var bounds = _hintFocusMode ? _windowBoundsBeforeHintFocus
            : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        var settings = new OverlaySettings(
            Opacity, _minimizeToTray, _hideFromCapture, _alwaysOnTop,
            _uiLanguage, _outputLanguage, _translationLanguage, _recognitionLanguage,
            _hideHotkeyModifiers, _hideHotkeyKey, _hideHotkeyLabel, _technicalMode, bounds,
            _answerCardHeight, _answerWidth, _knowledgePanelWidth, _knowledgePanelHeight,
            _questionHeight, _questionWidth, _translationPanelHeight, _translationWidth);
        try
        {
            // SettingsPath is built from folders with Combine, so its directory part is not null.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole file is rewritten on each save.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Settings are kept on the next successful save.
        }
    }

    private static bool StartupEnabled()
    {
        // The key is opened read-only. A missing key gives null and so false. Only a string value
        // counts as enabled.
        using var key = Registry.CurrentUser.OpenSubKey(StartupKey);
        return key?.GetValue("DraneLia") is string;
    }

    /// <summary>
    /// Writes or removes the per-user Run entry that starts this executable with Windows.
    /// </summary>
    private static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(StartupKey);
        // The path is quoted so a space in it does not split the command. CreateSubKey opens the
        // key or creates it. Removing a value that is not there does not throw, so disabling twice
        // is harmless.
        if (enabled) key.SetValue("DraneLia", $"\"{Application.ExecutablePath}\"");
        else key.DeleteValue("DraneLia", throwOnMissingValue: false);
    }
}
