namespace DraneLia.Desktop;

internal sealed partial class OverlayForm : Form
{
    internal OverlayForm()
    {
        _resizeGrips = new HashSet<Control>();
        _captureTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _balanceSyncTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _accountEmail = string.Empty;
        _uiSourceTexts = new Dictionary<Control, string>();
        _minimizeToTray = true;
        _hideFromCapture = true;
        _alwaysOnTop = true;
        _uiLanguage = DetectWindowsLanguage();
        _outputLanguage = DetectWindowsLanguage();
        _translationLanguage = DetectWindowsLanguage();
        _recognitionLanguage = "en";
        _hideHotkeyModifiers = 6u;
        _hideHotkeyKey = Keys.H;
        _hideHotkeyLabel = "Ctrl + Shift + H";
        _answerCardHeight = 180;
        _knowledgePanelWidth = 260;
        _questionHeight = 72;
        _translationPanelHeight = 66;
        _knowledgeCache = new List<DesktopKnowledgeItem>();
        _standaloneTranscript = string.Empty;
        _recentQuestions = new List<RecentQuestion>();
        _fluxCurrentTurnIndex = -1;
        _fluxCurrentTurnTranscript = string.Empty;
        _fluxCommittedTranscript = string.Empty;
        _fluxLastHintTranscript = string.Empty;
        _lastTranslationRequestQuestion = string.Empty;
        _lastTranslationRequestAt = DateTimeOffset.MinValue;
        var layout = new LayoutControls { form = this };

        Text = "DraneLia";
        StartPosition = FormStartPosition.Manual;
        Location = new Point(Math.Max(24, Screen.PrimaryScreen!.WorkingArea.Right - 500), 110);
        Size = new Size(620, 510);
        MinimumSize = new Size(400, 390);
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Color.FromArgb(9, 13, 22);
        Opacity = 0.96;
        Padding = new Padding(9);
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;

        var root = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 18, 30), Padding = new Padding(18) };
        _mainRoot = root;
        Controls.Add(root);

        var header = new Panel { Height = 46, BackColor = Color.Transparent }; root.Controls.Add(header);
        var logo = new Label { Text = "✦", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Color.FromArgb(13, 164, 197), Font = new Font("Segoe UI Semibold", 15.0f), Size = new Size(34, 34), Location = new Point(0, 3) }; header.Controls.Add(logo);
        var title = new Label { Text = "DraneLia", AutoSize = false, Size = new Size(130, 20), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 11.0f), Location = new Point(43, 5) }; header.Controls.Add(title);
        var subtitle = new Label { Text = "ПЛАВАЮЩИЕ AI-ПОДСКАЗКИ", AutoSize = true, ForeColor = Color.FromArgb(129, 146, 175), Font = new Font("Segoe UI", 7.0f), Location = new Point(44, 24) }; header.Controls.Add(subtitle);
        var connectButton = CreateHeaderButton("Войти", 82);
        connectButton.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        connectButton.Size = new Size(82, 36);
        connectButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        connectButton.Location = new Point(header.Width - 208, 2);
        connectButton.Text = string.IsNullOrEmpty(DesktopApiClient.ReadToken()) ? "Войти" : "Аккаунт";
        connectButton.Click += async (_, _) => await ConnectAccountAsync(connectButton);
        _accountButton = connectButton;
        var settingsButton = CreateHeaderButton("⚙", 36);
        settingsButton.BackColor = Color.FromArgb(13, 18, 30);
        settingsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 29, 45);
        settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        settingsButton.Location = new Point(header.Width - 120, 1);
        settingsButton.Click += (_, _) => ShowSettings();
        var hideButton = CreateHeaderButton("−", 36);
        hideButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        hideButton.Location = new Point(header.Width - 80, 1);
        hideButton.Click += (_, _) => MinimizeWindow();
        var closeButton = CreateHeaderButton("×", 36);
        closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        closeButton.Location = new Point(header.Width - 40, 1);
        closeButton.Click += (_, _) => Close();
        header.Controls.Add(connectButton);
        header.Controls.Add(settingsButton);
        header.Controls.Add(hideButton);
        header.Controls.Add(closeButton);
        _layoutHeaderButtons = () =>
        {
            const int spacing = 6;
            var buttons = new[] { closeButton, hideButton, settingsButton, connectButton };
            var right = header.Width - 16;
            foreach (var button in buttons)
            {
                button.Location = new Point(Math.Max(120, right - button.Width), buttons.Length == 4 ? 2 : 1);
                right = button.Left - spacing;
            }
            if (_headerAccountSummary is not null)
            {
                var left = 122;
                _headerAccountSummary.Location = new Point(left, Math.Max(1, connectButton.Top - 9));
                var width = Math.Max(180, connectButton.Left - left - 12);
                _headerAccountSummary.Size = new Size(width, connectButton.Bottom - _headerAccountSummary.Top + 9);
            }
        };
        header.Resize += (_, _) => _layoutHeaderButtons?.Invoke();
        Shown += (_, _) => _layoutHeaderButtons?.Invoke();
        foreach (Control child in header.Controls) if (child is Label) AttachDrag(child);
        AttachDrag(header);

        var statusLine = new Panel { Height = 54, BackColor = Color.Transparent };
        root.Controls.Add(statusLine);
        _callStatus = new Label { Text = "Готово к звонку · приложение", AutoSize = false, ForeColor = Color.FromArgb(164, 178, 201), Location = new Point(0, 1), Font = new Font("Segoe UI", 8.5f), AutoEllipsis = true };
        statusLine.Controls.Add(_callStatus);

        _captureTimeLabel = new Label
        {
            Text = string.Empty,
            AutoSize = false,
            Width = 160, Height = 18,
            ForeColor = Color.FromArgb(55, 215, 196),
            TextAlign = ContentAlignment.TopRight,
            Font = new Font("Segoe UI Semibold", 8.5f),
            Visible = false
        };
        statusLine.Controls.Add(_captureTimeLabel);

        _headerAccountSummary = new Label
        {
            AutoSize = false,
            Height = 36, Width = 300,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(167, 184, 208),
            Font = new Font("Segoe UI", 7.5f),
            Visible = false,
            AutoEllipsis = true
        };
        header.Controls.Add(_headerAccountSummary);
        _layoutHeaderButtons?.Invoke();

        _captureTimer.Tick += (_, _) => UpdateCaptureTimer();
        _balanceSyncTimer.Tick += async (_, _) => await SyncCaptureBalanceAsync();
        Shown += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken()))
            {
                _balanceSyncTimer.Start();
                _ = SyncCaptureBalanceAsync();
            }
        };
        var audioButton = CreateHeaderButton("Захватить звук", 104);
        audioButton.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        audioButton.Size = new Size(168, 30);
        audioButton.TextAlign = ContentAlignment.MiddleCenter;
        audioButton.Padding = new Padding(6, 0, 6, 4);
        audioButton.BackColor = Color.FromArgb(224, 43, 61);
        audioButton.ForeColor = Color.White;
        audioButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(244, 62, 78);
        audioButton.FlatAppearance.BorderSize = 1;
        audioButton.FlatAppearance.BorderColor = Color.FromArgb(255, 116, 126);
        audioButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        audioButton.Location = new Point(statusLine.Width - audioButton.Width, 16);
        audioButton.Text = Ui("Начать распознавание");
        audioButton.Click += async (_, _) => await ToggleStandaloneAudioAsync(audioButton);
        _captureButton = audioButton;
        SetCaptureButtonVisual(false, false);
        statusLine.Controls.Add(audioButton);

        var body = new Panel { BackColor = Color.Transparent }; root.Controls.Add(body);
        var contentPanel = new Panel { BackColor = Color.Transparent }; body.Controls.Add(contentPanel);
        _knowledgePanel = new Panel { BackColor = Color.FromArgb(17, 24, 37), Padding = new Padding(8), Visible = false };
        _knowledgeHeading = new Label { Text = "База ответов", Dock = DockStyle.Top, Height = 30, ForeColor = Color.FromArgb(88, 218, 226), Font = new Font("Segoe UI Semibold", 9f), AutoEllipsis = true };
        _knowledgeList = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.FromArgb(17, 24, 37), Padding = new Padding(3) };
        _knowledgePanel.Controls.Add(_knowledgeList);
        _knowledgePanel.Controls.Add(_knowledgeHeading);
        _knowledgeList.SizeChanged += (_, _) => { foreach (Control child in _knowledgeList.Controls) child.Width = Math.Max(150, _knowledgeList.ClientSize.Width - 20); };
        body.Controls.Add(_knowledgePanel);
        _knowledgeWidthGrip = new Panel { Cursor = Cursors.SizeWE, BackColor = Color.FromArgb(40, 59, 78), Visible = false };
        _knowledgeHeightGrip = new Panel { Cursor = Cursors.SizeNS, BackColor = Color.FromArgb(40, 59, 78), Visible = false };
        body.Controls.Add(_knowledgeWidthGrip);
        body.Controls.Add(_knowledgeHeightGrip);
        _resizeGrips.Add(_knowledgeWidthGrip);
        _resizeGrips.Add(_knowledgeHeightGrip);
        AttachSectionResizeGrip(_knowledgeWidthGrip, layout.ResizeKnowledgeWidth, true);
        AttachSectionResizeGrip(_knowledgeHeightGrip, layout.ResizeKnowledgeHeight, false);
        var questionHeading = CreateSectionLabel("ВОПРОС ИНТЕРВЬЮЕРА", Color.FromArgb(45, 208, 218)); contentPanel.Controls.Add(questionHeading);
        _questionHistoryButton = CreateHeaderButton("◷", 1);
        _questionHistoryButton.Size = new Size(48, 24);
        _questionHistoryButton.Font = new Font("Segoe UI Symbol", 9f, FontStyle.Bold);
        _questionHistoryButton.AccessibleName = Ui("История фраз");
        _questionHistoryButton.Click += (_, _) => ShowQuestionHistory();
        contentPanel.Controls.Add(_questionHistoryButton);
        _question = new RichTextBox { Text = "Когда начнётся звонок, здесь появится вопрос собеседника.", ForeColor = Color.FromArgb(235, 240, 248), BackColor = Color.FromArgb(13, 18, 30), Font = new Font("Segoe UI Semibold", 13.0f), BorderStyle = BorderStyle.None, ReadOnly = true, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, WordWrap = true, TabStop = false, Margin = Padding.Empty };
        contentPanel.Controls.Add(_question);
        _questionResizeGrip = new Panel { Height = 6, Cursor = Cursors.SizeNS, BackColor = Color.FromArgb(31, 47, 63) };
        contentPanel.Controls.Add(_questionResizeGrip);
        _resizeGrips.Add(_questionResizeGrip);
        AttachSectionResizeGrip(_questionResizeGrip, layout.ResizeQuestionHeight, false);
        _questionWidthGrip = new Panel { Width = 6, Cursor = Cursors.SizeWE, BackColor = Color.FromArgb(31, 47, 63) };
        contentPanel.Controls.Add(_questionWidthGrip);
        _resizeGrips.Add(_questionWidthGrip);
        AttachSectionResizeGrip(_questionWidthGrip, layout.ResizeQuestionWidth, true);
        _translationToggle = CreateHeaderButton("Показать перевод вопроса", 1);
        _translationToggle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _translationToggle.TextAlign = ContentAlignment.MiddleLeft;
        _translationToggle.Click += async (_, _) => await ToggleQuestionTranslationAsync();
        contentPanel.Controls.Add(_translationToggle);
        _translationLanguageButton = CreateLanguageButton(() => _translationLanguage, language =>
        {
            _translationLanguage = language; UpdateQuickLanguageButtons(); SaveSettings();
            _translatedQuestion?.Clear(); _lastTranslationRequestAt = DateTimeOffset.MinValue; _lastTranslationRequestQuestion = string.Empty;
            if (_translationVisible && _question.Text.Length >= 3) LoadQuestionTranslationAsync(_question.Text, false);
        });
        contentPanel.Controls.Add(_translationLanguageButton);
        var translationPanel = new Panel { BackColor = Color.FromArgb(20, 31, 46), Padding = new Padding(10), Visible = false };

        var translatedQuestion = new RichTextBox { Text = "Ожидание перевода…", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(207, 219, 237), BackColor = Color.FromArgb(20, 31, 46), Font = new Font("Segoe UI", 9.5f), BorderStyle = BorderStyle.None, ReadOnly = true, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, WordWrap = true, TabStop = false, Margin = Padding.Empty };
        _translatedQuestion = translatedQuestion;
        translationPanel.Controls.Add(_translatedQuestion);
        contentPanel.Controls.Add(translationPanel);
        _translationResizeGrip = new Panel { Height = 6, Cursor = Cursors.SizeNS, BackColor = Color.FromArgb(31, 47, 63), Visible = false };
        contentPanel.Controls.Add(_translationResizeGrip);
        _resizeGrips.Add(_translationResizeGrip);
        AttachSectionResizeGrip(_translationResizeGrip, layout.ResizeTranslationHeight, false);
        _translationWidthGrip = new Panel { Width = 6, Cursor = Cursors.SizeWE, BackColor = Color.FromArgb(31, 47, 63), Visible = false };
        contentPanel.Controls.Add(_translationWidthGrip);
        _resizeGrips.Add(_translationWidthGrip);
        AttachSectionResizeGrip(_translationWidthGrip, layout.ResizeTranslationWidth, true);

        _answerCard = new Panel { BackColor = Color.FromArgb(17, 29, 42), Padding = new Padding(14) };
        contentPanel.Controls.Add(_answerCard);
        _answerResizeGrip = new Panel
        {
            Height = 8,
            Cursor = Cursors.SizeNS,
            BackColor = Color.FromArgb(40, 59, 78)
        };
        contentPanel.Controls.Add(_answerResizeGrip);
        _resizeGrips.Add(_answerResizeGrip);
        _answerWidthGrip = new Panel
        {
            Width = 6,
            Cursor = Cursors.SizeWE,
            BackColor = Color.FromArgb(31, 47, 63)
        };
        contentPanel.Controls.Add(_answerWidthGrip);
        _resizeGrips.Add(_answerWidthGrip);
        AttachSectionResizeGrip(_answerWidthGrip, delta =>
        {
            layout.ResizeAnswerWidth(delta);
            UpdateAnswerPromptVisualState();
            _layoutSections?.Invoke();
        }, true);
        _answerResizeGrip.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _answerDragY = Cursor.Position.Y; };
        _answerResizeGrip.MouseMove += layout.OnAnswerGripMouseMove;

        _knowledgeButton = CreateHeaderButton("База", 112);
        _knowledgeButton.Size = new Size(104, 30);
        _knowledgeButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        _knowledgeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _knowledgeButton.Click += async (_, _) => await ToggleKnowledgeAsync(_knowledgeButton);
        statusLine.Controls.Add(_knowledgeButton);
        statusLine.Resize += (_, _) => LayoutStatusLineForCaptureTimer();
        Shown += (_, _) => LayoutStatusLineForCaptureTimer();

        var answerHeading = CreateSectionLabel("ПОДСКАЗКА ПО ВАШЕМУ ОПЫТУ", Color.FromArgb(95, 222, 225));
        answerHeading.AutoEllipsis = true;
        _answerCard.Controls.Add(answerHeading);
        _promptLanguageButton = CreateLanguageButton(() => _outputLanguage, language =>
        {
            if (_outputLanguage == language) return;
            _outputLanguage = language;
            UpdateQuickLanguageButtons();
            SaveSettings();
            RegenerateHintForCurrentQuestion();
        });
        _answerCard.Controls.Add(_promptLanguageButton);
        _technicalModeButton = CreateHeaderButton(Ui("Тех. режим"), 76);
        _technicalModeButton.Size = new Size(76, 26);
        _technicalModeButton.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        _technicalModeButton.AccessibleName = Ui("Включить технический режим интервью");
        _technicalModeButton.Click += (_, _) =>
        {
            _technicalMode = !_technicalMode;
            UpdateTechnicalModeButton();
            SaveSettings();
            if (!string.IsNullOrWhiteSpace(_standaloneTranscript))
                GenerateStandaloneHintAsync(_standaloneTranscript, _standaloneCurrentHistoryEntry, false);
        };
        _answerCard.Controls.Add(_technicalModeButton);
        UpdateTechnicalModeButton();
        _expandHintButton = CreateHeaderButton("↗", 30);
        _expandHintButton.Size = new Size(30, 26);
        _expandHintButton.Font = new Font("Segoe UI Symbol", 11f, FontStyle.Bold);
        _expandHintButton.AccessibleName = Ui("Раскрыть подсказку подробнее");
        _expandHintButton.Click += async (_, _) => await ExpandStandaloneHintAsync();
        _answerCard.Controls.Add(_expandHintButton);
        var focusHintButton = CreateHeaderButton("⛶", 34);
        focusHintButton.Size = new Size(34, 26);
        focusHintButton.Font = new Font("Segoe UI Symbol", 11f, FontStyle.Bold);
        focusHintButton.AccessibleName = Ui("Развернуть только подсказку");
        focusHintButton.Click += (_, _) => ToggleHintFocusMode();
        _answerCard.Controls.Add(focusHintButton);
        _answer = new RichTextBox { Text = "Подсказки из поддерживаемого видеозвонка появятся здесь.", BorderStyle = BorderStyle.None, ReadOnly = true, DetectUrls = false, BackColor = Color.FromArgb(17, 29, 42), ForeColor = Color.FromArgb(225, 232, 243), Font = new Font("Segoe UI", 10.5f), ScrollBars = RichTextBoxScrollBars.Vertical, WordWrap = true, TabStop = false };
        _answerCard.Controls.Add(_answer);

        var footer = new Panel { Height = 42, BackColor = Color.Transparent }; root.Controls.Add(footer);
        _layoutSections = () =>
        {
            if (footer.Width <= 0 || body.Height <= 0 || _question == null || _translatedQuestion == null || _answer == null || _answerCard == null || _translationPanelHeight <= 0)
                return;
            void SetIfChanged(Control control, int x, int y, int width, int height)
            {
                if (control.Location.X != x || control.Location.Y != y || control.Width != width || control.Height != height)
                    control.SetBounds(x, y, width, height);
            }
            var detailIndicatorWidth = 58;
            var promptIndicatorWidth = 88;
            var languageButtonWidth = 66;
            var gap = 6;
            var translationVisible = _translationVisible;
            var translationAreaWidth = body.Width - (_knowledgePanelWidth + 8);
            var translationWidth = translationVisible ? Math.Min(translationAreaWidth, _knowledgePanelWidth + _questionHeight + 8) : 0;
            var contentWidth = body.Width - (_knowledgePanelWidth > 0 ? _knowledgePanelWidth + 8 : 0) - translationWidth - (translationVisible ? 8 : 0);
            var questionWidth = contentWidth;
            var labelWidth = contentWidth;
            var knowledgeVisible = _knowledgePanelWidth > 0 && body.Height > 0;
            var detailsWidth = detailIndicatorWidth + languageButtonWidth + gap * 2;
            var promptWidth = promptIndicatorWidth + languageButtonWidth + gap * 2;
            var headingWidth = Math.Max(120, labelWidth - detailsWidth - 8);
            _questionHistoryButton.Visible = _question.Visible;
            var labelsWidth = headingWidth - promptWidth - gap;
            var answerWidth = headingWidth - promptWidth - gap;
            var translateWidth = Math.Max(196, labelWidth - detailsWidth - gap);
            SetIfChanged(body, 0, 0, root.ClientSize.Width, body.Height);
            if (knowledgeVisible)
            {
                SetIfChanged(_knowledgePanel, 0, 0, _knowledgePanelWidth, body.Height);
                SetIfChanged(_knowledgeHeading, 0, 0, _knowledgePanel.Width, 30);
                SetIfChanged(_knowledgeList!, 0, 30, _knowledgePanel.Width, body.Height - 30);
                SetIfChanged(_knowledgeWidthGrip!, _knowledgePanelWidth + 1, 0, 5, body.Height);
            }
            SetIfChanged(_knowledgePanel, 0, 0, _knowledgePanelWidth, body.Height);
            _knowledgePanel.Visible = knowledgeVisible;
            _knowledgeWidthGrip!.Visible = knowledgeVisible && _editingSection;
            _knowledgeHeightGrip!.Visible = knowledgeVisible && _editingSection;
            var contentLeft = knowledgeVisible ? _knowledgePanelWidth + 8 : 0;
            if (knowledgeVisible)
            {
                SetIfChanged(_knowledgeWidthGrip!, _knowledgePanelWidth + 1, 0, 5, body.Height);
                SetIfChanged(_knowledgeHeightGrip!, 0, body.Height - 5, _knowledgePanel.Width, 5);
            }
            SetIfChanged(contentPanel, contentLeft, 0, body.Width - contentLeft, body.Height);
            SetIfChanged(translationPanel, contentWidth, 0, translationWidth, body.Height);
            int contentGap = 6, section = 24;
            var question = translationVisible ? Math.Min(_questionHeight, Math.Max(52, body.Height - 163)) : Math.Min(_questionHeight, Math.Max(52, body.Height - 118));
            var transMin = translationVisible ? 56 : 0;
            var adaptiveTranslationMax = translationVisible ? Math.Max(transMin, body.Height - (question + contentGap + section + 6 + 92)) : 0;
            var transHeight = translationVisible ? Math.Min(Math.Clamp(_translationPanelHeight, 56, 360), adaptiveTranslationMax) : 0;
            var answerTop = question + contentGap + transHeight;
            var answerHeight = Math.Max(92, body.Height - answerTop);
            SetIfChanged(questionHeading, 0, 3, detailsWidth, 18);
            SetIfChanged(_translationToggle!, translateWidth < 250 ? detailsWidth + 10 : detailsWidth + gap, translateWidth < 250 ? 27 : 2, translateWidth < 250 ? translateWidth : Math.Min(translateWidth, 370), 24);
            SetIfChanged(_questionHistoryButton, questionWidth - 58, 4, 48, 24);
            SetIfChanged(_question, 0, 29, questionWidth, question - 24);
            SetIfChanged(_questionResizeGrip!, 0, Math.Clamp(_questionHeight, 52, 280) - 6, questionWidth - 6, 6);
            SetIfChanged(_questionWidthGrip!, questionWidth - 6, 0, 6, translationVisible ? question : body.Height);
            SetIfChanged(translatedQuestion, 0, 0, translationWidth, translationPanel.Height);
            SetIfChanged(_translationResizeGrip!, contentWidth, question + contentGap + transHeight - 6, translationWidth, 6);
            SetIfChanged(_translationWidthGrip!, translationPanel.Left - 6, question + contentGap, 6, transHeight);
            SetIfChanged(answerHeading, 0, 1, labelsWidth, 24);
            SetIfChanged(_promptLanguageButton, labelsWidth - languageButtonWidth, 0, languageButtonWidth, 26);
            SetIfChanged(_expandHintButton, labelsWidth + gap, 0, 30, 26);
            SetIfChanged(_technicalModeButton!, labelsWidth + 36, 0, 76, 26);
            SetIfChanged(_answerWidthGrip!, contentWidth - 6, answerTop, 6, answerHeight);
            SetIfChanged(_answerCard, 0, answerTop, answerWidth, answerHeight);
            SetIfChanged(_answerResizeGrip!, 0, answerTop - 4, contentWidth, 7);
            SetIfChanged(_answer, 0, translationVisible ? 32 : 46, answerWidth, answerHeight - 40);
        };
        root.Resize += (_, _) => _layoutSections?.Invoke();
        body.Resize += (_, _) => _layoutSections?.Invoke();
        contentPanel.Resize += (_, _) => _layoutSections?.Invoke();
        _answerCard.Resize += (_, _) => _layoutSections?.Invoke();
        Shown += (_, _) => _layoutSections?.Invoke();

        _protectionStatus = new Label { Text = "◉  Проверка защиты демонстрации…", AutoSize = true, ForeColor = Color.FromArgb(243, 190, 91), Font = new Font("Segoe UI", 8.0f), Location = new Point(0, 7) }; footer.Controls.Add(_protectionStatus);
        var shortcut = new Label { Text = _hideHotkeyLabel + " · скрыть", AutoSize = true, ForeColor = Color.FromArgb(116, 131, 157), Font = new Font("Segoe UI", 8.0f), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(footer.Width - 154, 7) };
        _shortcutLabel = shortcut; footer.Controls.Add(shortcut);
        (layout.root, layout.header, layout.title, layout.subtitle, layout.connectButton, layout.settingsButton, layout.hideButton, layout.closeButton) = (root, header, title, subtitle, connectButton, settingsButton, hideButton, closeButton);
        (layout.statusLine, layout.audioButton, layout.body, layout.contentPanel, layout.questionHeading, layout.translationPanel) = (statusLine, audioButton, body, contentPanel, questionHeading, translationPanel);
        (layout.answerHeading, layout.focusHintButton, layout.footer, layout.shortcut) = (answerHeading, focusHintButton, footer, shortcut);
        _layoutHeaderButtons = layout.LayoutHeader;
        _layoutSections = layout.LayoutSections;
        footer.Resize += (_, _) => { var width = footer.ClientSize.Width; if (width > 0) shortcut.Left = Math.Max(210, width - shortcut.Width - 16); };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Показать DraneLia", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Настройки", null, (_, _) => ShowSettings());
        menu.Items.Add("Выход", null, (_, _) => Close());
        var icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath) ?? SystemIcons.Application;
        _trayIcon = new NotifyIcon { Text = "DraneLia", Icon = icon, ContextMenuStrip = menu, Visible = true };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        LoadSettings(); UpdateQuickLanguageButtons(); UpdateTechnicalModeButton(); _shortcutLabel.Text = FormatHideShortcut();
        ApplyUiLanguage(root); RefreshQuestionHistoryPicker(null);
        Shown += (_, _) =>
        {
            ApplyRoundedCorners();
            _captureProtectionEnabled = _hideFromCapture && SetWindowDisplayAffinity(Handle, WdaExcludeFromCapture);
            _protectionStatus.Text = !_hideFromCapture ? Ui("◉  Исключение из захвата отключено в настройках") : _captureProtectionEnabled ? Ui("◉  Окно исключено из системного захвата") : Ui("◉  Системная защита захвата недоступна");
            _protectionStatus.ForeColor = _captureProtectionEnabled ? Color.FromArgb(62, 215, 158) : Color.FromArgb(243, 190, 91);
            RegisterHotKey(Handle, HotKeyId, _hideHotkeyModifiers, (uint)_hideHotkeyKey);
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
            {
                _protectionStatus.Text = Ui("◉  Для защиты нужен Windows 10 версии 2004 или новее");
                _protectionStatus.ForeColor = Color.FromArgb(243, 190, 91);
                _captureProtectionEnabled = false;
            }
        };
        FormClosing += async (_, e) =>
        {
            SaveSettings();
            UnregisterHotKey(Handle, HotKeyId);
            _balanceSyncTimer.Stop();
            if (_allowClose || _standaloneAudio is null)
                return;

            e.Cancel = true;
            if (_shutdownInProgress)
                return;
            _shutdownInProgress = true;
            Enabled = false;
            _captureTimer.Stop();
            _callStatus.Text = Ui("Останавливаю захват звука…");

            var transcriber = _standaloneAudio;
            _standaloneAudio = null;
            var sessionId = _standaloneSessionId;
            try
            {
                try { await transcriber.StopAsync(); } catch { }
            }
            finally
            {
                transcriber.Dispose();
                if (sessionId is not null && _captureSessionTracked)
                {
                    try { await DesktopApiClient.TrackSessionAsync("end", sessionId, null); } catch { }
                }
                _captureSessionTracked = false;
                _standaloneSessionId = null;
                _captureTimeLabel.Visible = false;
                LayoutStatusLineForCaptureTimer();
                _allowClose = true;
                // Mono's WinForms ignores Close on a disabled window.
                Enabled = true;
                Close();
            }
        };
        FormClosed += (_, _) =>
        {
            _captureTimer.Dispose();
            _balanceSyncTimer.Dispose();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        };
        Resize += (_, _) => ApplyRoundedCorners();
        AttachDrag(root); AttachDragToFreeSurface(root);
        Shown += (_, _) => LoadKnowledgeCacheAsync();
        _translationVisible = false;
    }
}
