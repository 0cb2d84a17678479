/*
 * Forwards the overlay window's UI events to its async operations and handles closing. Closing is
 * two-pass when audio capture is running: the first pass cancels the close, stops the transcriber
 * and ends the tracked session, then closes again. Nested helpers build history menu text and
 * supply a dark menu palette. LayoutControls computes the pixel bounds of every section from the
 * root size and from size fields stored on the form. Its resize handlers clamp those fields and
 * then invoke the form's _layoutSections delegate; a stored width or height of zero or less means
 * "fill the available space".
 */
using System.Text.RegularExpressions;

namespace DraneLia.Desktop;

internal sealed partial class OverlayForm : Form
{
    private void OnCloseButtonClick(object sender, EventArgs e)
    {
        Close();
    }

    private void OnCaptureTimerTick(object sender, EventArgs e)
    {
        UpdateCaptureTimer();
    }

    /// <summary>
    /// The WinForms timer raises Tick on the UI thread, so the awaited sync resumes there and can
    /// touch controls.
    /// </summary>
    private async void OnBalanceSyncTimerTick(object sender, EventArgs e)
    {
        await SyncCaptureBalanceAsync();
    }

    private void OnShownStartBalanceSync(object sender, EventArgs e)
    {
        // Balance syncing starts only when a non-blank token is stored; otherwise the timer stays
        // stopped. A first sync runs at once instead of waiting for the first tick, and its task
        // is not awaited.
        if (!string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken()))
        {
            _balanceSyncTimer.Start();
            SyncCaptureBalanceAsync();
        }
    }

    private void OnKnowledgeListResize(object sender, EventArgs e)
    {
        // Each child is stretched to the list's client width minus 20, with a 150 px floor: a
        // client width of 400 gives 380, and one of 120 gives 150.
        foreach (Control item in _knowledgeList.Controls)
        {
            item.Width = Math.Max(150, _knowledgeList.ClientSize.Width - 20);
        }
    }

    private void OnQuestionHistoryButtonClick(object sender, EventArgs e)
    {
        ShowQuestionHistory();
    }

    private async void OnTranslationToggleClick(object sender, EventArgs e)
    {
        await ToggleQuestionTranslationAsync();
    }

    private string GetTranslationLanguage()
    {
        return _translationLanguage;
    }

    private void SetTranslationLanguage(string language)
    {
        // Persists the new language, drops the previous translation and forgets the last request's
        // time and text. When the panel is shown and the question has at least 3 characters, it
        // then requests a fresh translation of the current question without awaiting it.
        _translationLanguage = language;
        UpdateQuickLanguageButtons();
        SaveSettings();
        _translatedQuestion?.Clear();
        _lastTranslationRequestAt = DateTimeOffset.MinValue;
        _lastTranslationRequestQuestion = string.Empty;
        if (_translationVisible && _question.Text.Length >= 3)
        {
            LoadQuestionTranslationAsync(_question.Text, false);
        }
    }

    private void OnAnswerGripMouseDown(object sender, MouseEventArgs args)
    {
        if (args.Button == MouseButtons.Left)
        {
            // Stores the screen Y where an answer drag begins; OnAnswerGripMouseMove measures its
            // deltas from this value and moves it forward as it goes.
            _answerDragY = Cursor.Position.Y;
        }
    }

    private async void OnKnowledgeButtonClick(object sender, EventArgs e)
    {
        await ToggleKnowledgeAsync(_knowledgeButton);
    }

    private string GetOutputLanguage()
    {
        return _outputLanguage;
    }

    private void SetOutputLanguage(string language)
    {
        // Unlike SetTranslationLanguage, picking the current language again does nothing: no save
        // and no hint regeneration.
        if (_outputLanguage == language)
        {
            return;
        }
        _outputLanguage = language;
        UpdateQuickLanguageButtons();
        SaveSettings();
        RegenerateHintForCurrentQuestion();
    }

    private void OnTechnicalModeButtonClick(object sender, EventArgs e)
    {
        _technicalMode = !_technicalMode;
        UpdateTechnicalModeButton();
        SaveSettings();
        // The hint is regenerated from the saved transcript only when one exists, so toggling with
        // no transcript just flips and saves the flag.
        if (!string.IsNullOrWhiteSpace(_standaloneTranscript))
        {
            GenerateStandaloneHintAsync(_standaloneTranscript, _standaloneCurrentHistoryEntry, false);
        }
    }

    private async void OnExpandHintButtonClick(object sender, EventArgs e)
    {
        await ExpandStandaloneHintAsync();
    }

    private void OnFocusHintButtonClick(object sender, EventArgs e)
    {
        ToggleHintFocusMode();
    }

    private void OnTrayOpenClick(object sender, EventArgs e)
    {
        RestoreFromTray();
    }

    private void OnSettingsButtonClick(object sender, EventArgs e)
    {
        ShowSettings();
    }

    private void OnTrayExitClick(object sender, EventArgs e)
    {
        Close();
    }

    private void OnTrayIconDoubleClick(object sender, EventArgs e)
    {
        RestoreFromTray();
    }

    private void OnFormLoad(object sender, EventArgs e)
    {
        ApplyRoundedCorners();
        // The && short-circuits, so the display-affinity call is skipped entirely when hiding from
        // capture is disabled in settings; the flag is true only if the setting is on and the call
        // succeeded.
        _captureProtectionEnabled = _hideFromCapture && SetWindowDisplayAffinity(Handle, WdaExcludeFromCapture);
        _protectionStatus.Text = !_hideFromCapture
            ? Ui("◉  Исключение из захвата отключено в настройках")
            : _captureProtectionEnabled
                ? Ui("◉  Окно исключено из системного захвата")
                : Ui("◉  Системная защита захвата недоступна");
        // Green when protection is active, amber when it is off or failed.
        _protectionStatus.ForeColor = _captureProtectionEnabled ? Color.FromArgb(62, 215, 158) : Color.FromArgb(243, 190, 91);
        // The hide hotkey is tied to this window's handle and is released in OnFormClosing; the
        // return value is not checked.
        RegisterHotKey(Handle, HotKeyId, _hideHotkeyModifiers, (uint)_hideHotkeyKey);
        // This check runs after the affinity call and overrides both the status text and the flag
        // on builds below 19041.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
        {
            _protectionStatus.Text = "◉  Для защиты нужен Windows 10 версии 2004 или новее";
            _protectionStatus.ForeColor = Color.FromArgb(243, 190, 91);
            _captureProtectionEnabled = false;
        }
    }

    private async void OnFormClosing(object sender, FormClosingEventArgs args)
    {
        SaveSettings();
        UnregisterHotKey(Handle, HotKeyId);
        _balanceSyncTimer.Stop();
        // The close proceeds when no transcriber is active, or on the second pass after
        // _allowClose was set. Settings save, hotkey release and timer stop above run on both
        // passes.
        if (_allowClose || _standaloneAudio == null)
        {
            return;
        }

        // Cancelling keeps the window open while the transcriber stops asynchronously.
        // _shutdownInProgress makes repeated close requests during that wait return without
        // starting a second shutdown.
        args.Cancel = true;
        if (_shutdownInProgress)
        {
            return;
        }

        _shutdownInProgress = true;
        // Disabling the form blocks user input until shutdown completes.
        Enabled = false;
        _captureTimer.Stop();
        _callStatus.Text = Ui("Останавливаю захват звука…");
        // The field is cleared before awaiting so that the second pass through this handler sees
        // no active audio and lets the close proceed.
        var transcriber = _standaloneAudio;
        _standaloneAudio = null;
        var sessionId = _standaloneSessionId;
        try
        {
            // Errors from stopping are swallowed so the window still closes.
            await transcriber.StopAsync();
        }
        catch
        {
        }
        finally
        {
            transcriber.Dispose();
            // The "end" event is sent only for a session that has an id and was marked as tracked;
            // a failing call does not block the close.
            if (sessionId != null && _captureSessionTracked)
            {
                try
                {
                    await DesktopApiClient.TrackSessionAsync("end", sessionId, null);
                }
                catch
                {
                }
            }
            _captureSessionTracked = false;
            _standaloneSessionId = null;
            _captureTimeLabel.Visible = false;
            LayoutStatusLineForCaptureTimer();
            // Setting _allowClose before calling Close again makes the re-entered handler take the
            // early return and finish closing.
            _allowClose = true;
            Close();
        }
    }

    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
        _captureTimer.Dispose();
        _balanceSyncTimer.Dispose();
        // The tray icon is hidden before it is disposed.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }

    private void OnFormResize(object sender, EventArgs e)
    {
        ApplyRoundedCorners();
    }

    private void OnShownLoadKnowledge(object sender, EventArgs e)
    {
        LoadKnowledgeCacheAsync();
    }

    /// <summary>
    /// One entry of the question history; translation and its language start empty and are filled
    /// later by other code.
    /// </summary>
    private sealed class RecentQuestion
    {
        public RecentQuestion(string question, string answer, DateTime updatedAt)
        {
            Question = question;
            Answer = answer;
            Translation = string.Empty;
            TranslationLanguage = string.Empty;
            UpdatedAt = updatedAt;
        }

        public string Question { get; set; }
        public string Answer { get; set; }
        public string Translation { get; set; }
        public string TranslationLanguage { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string ToMenuText()
        {
            // Whitespace runs, including line breaks, collapse to single spaces. Anything over 76
            // characters is cut to 73 plus "…", so a 100-character question becomes 74 characters,
            // prefixed with the update time as HH:mm and a middle dot.
            var compact = Regex.Replace(Question, "\\s+", " ").Trim();
            if (compact.Length > 76)
            {
                compact = compact[..73] + "…";
            }
            return $"{UpdatedAt:HH:mm} · {compact}";
        }
    }

    /// <summary>
    /// Colour table for a professional ToolStrip renderer. The image-margin gradient and the light
    /// separator reuse the surface colour so they blend into the dark background.
    /// </summary>
    private sealed class HistoryMenuColors : ProfessionalColorTable
    {
        private static readonly Color Surface = Color.FromArgb(17, 25, 39);
        private static readonly Color Hover = Color.FromArgb(30, 49, 68);
        public override Color ToolStripDropDownBackground => Surface;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemBorder => Color.FromArgb(44, 69, 89);
        public override Color MenuBorder => Color.FromArgb(44, 69, 89);
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color SeparatorDark => Color.FromArgb(37, 51, 67);
        public override Color SeparatorLight => Surface;
    }

    /// <summary>
    /// Holds references to controls created elsewhere plus the owning form. The layout methods
    /// dereference every field without null checks, so all of them must be assigned before any
    /// layout or resize handler runs.
    /// </summary>
    private sealed class LayoutControls
    {
        public Button connectButton;
        public Button closeButton;
        public Panel header;
        public Button hideButton;
        public Button settingsButton;
        public Label title;
        public Label subtitle;
        public Button audioButton;
        public Panel body;
        public Panel contentPanel;
        public Panel statusLine;
        public Panel root;
        public Panel footer;
        public Label questionHeading;
        public Panel translationPanel;
        public Label answerHeading;
        public Button focusHintButton;
        public Label shortcut;
        public OverlayForm form;

        internal void LayoutHeader()
        {
            // Buttons sit at fixed offsets from the right edge: close at 38, hide at 76, settings
            // at 114 and connect at 202.
            closeButton.Location = new Point(header.ClientSize.Width - 38, 1);
            hideButton.Location = new Point(header.ClientSize.Width - 76, 1);
            settingsButton.Location = new Point(header.ClientSize.Width - 114, 1);
            connectButton.Location = new Point(header.ClientSize.Width - 202, 2);
            var summary = form._headerAccountSummary;
            if (summary != null && summary.Visible)
            {
                // The summary takes the space left of the connect button minus 178, capped at 300,
                // and is hidden below 120. At header width 700, connect sits at 498, the summary
                // is 300 wide at x 190, and the title ends 8 px before it. At 480 the space is
                // 100, so the summary hides. Once hidden here, later calls skip this branch until
                // other code shows it again.
                summary.Width = Math.Min(300, Math.Max(0, connectButton.Left - 178));
                summary.Location = new Point(connectButton.Left - summary.Width - 8, 2);
                summary.Visible = summary.Width >= 120;
                title.Width = Math.Max(58, summary.Left - title.Left - 8);
                // With a summary showing, the subtitle also needs a title width of at least 105,
                // besides the header width over 390.
                subtitle.Visible = header.ClientSize.Width > 390 && title.Width >= 105;
                return;
            }
            title.Width = Math.Max(58, connectButton.Left - title.Left - 5);
            subtitle.Visible = header.ClientSize.Width > 390;
        }

        internal void OnHeaderResize(object sender, EventArgs e)
        {
            LayoutHeader();
        }

        internal void OnHeaderRelayout(object sender, EventArgs e)
        {
            LayoutHeader();
        }

        internal void ResizeKnowledgeWidth(int delta)
        {
            // The maximum leaves 188 px of the body for the content area, never going below 160.
            // With a body 800 wide, the maximum is 612, so 600 plus a delta of 30 becomes 612.
            var maxWidth = Math.Max(160, body.ClientSize.Width - 188);
            form._knowledgePanelWidth = Math.Clamp(form._knowledgePanelWidth + delta, 160, maxWidth);
            form._layoutSections?.Invoke();
        }

        internal void ResizeKnowledgeHeight(int delta)
        {
            // A stored height of zero or less means full body height, so the first drag starts
            // from that height instead of from zero.
            var current = form._knowledgePanelHeight <= 0 ? body.ClientSize.Height : form._knowledgePanelHeight;
            form._knowledgePanelHeight = Math.Clamp(current + delta, 150, Math.Max(150, body.ClientSize.Height));
            form._layoutSections?.Invoke();
        }

        internal void ResizeQuestionHeight(int delta)
        {
            // Reserves rows below the question, including the translation panel with its 6 px gaps
            // when shown, and keeps at least 100 px for the answer. With the translation hidden
            // and a content height of 500, the question may grow to 334.
            var reserved = 58 + (form._translationVisible ? 6 + form._translationPanelHeight + 6 : 0) + 8 + 100;
            form._questionHeight = Math.Clamp(form._questionHeight + delta, 40, Math.Max(40, contentPanel.ClientSize.Height - reserved));
            form._layoutSections?.Invoke();
        }

        internal void ResizeQuestionWidth(int delta)
        {
            // For all three width setters, zero or less means full content width; the result stays
            // between 120 and the content width.
            var current = form._questionWidth <= 0 ? contentPanel.ClientSize.Width : form._questionWidth;
            form._questionWidth = Math.Clamp(current + delta, 120, Math.Max(120, contentPanel.ClientSize.Width));
            form._layoutSections?.Invoke();
        }

        internal void ResizeTranslationHeight(int delta)
        {
            // The maximum is the content height less the space above the panel, the gaps and 100
            // px kept for the answer. With a content height of 600 and a question of 100, the cap
            // is 318, never below 48.
            var used = 62 + form._questionHeight;
            var maxHeight = Math.Max(48, contentPanel.ClientSize.Height - used - 6 - 8 - 100);
            form._translationPanelHeight = Math.Clamp(form._translationPanelHeight + delta, 48, maxHeight);
            form._layoutSections?.Invoke();
        }

        internal void ResizeTranslationWidth(int delta)
        {
            var current = form._translationWidth <= 0 ? contentPanel.ClientSize.Width : form._translationWidth;
            form._translationWidth = Math.Clamp(current + delta, 120, Math.Max(120, contentPanel.ClientSize.Width));
            form._layoutSections?.Invoke();
        }

        internal void ResizeAnswerWidth(int delta)
        {
            var current = form._answerWidth <= 0 ? contentPanel.ClientSize.Width : form._answerWidth;
            form._answerWidth = Math.Clamp(current + delta, 120, Math.Max(120, contentPanel.ClientSize.Width));
            form._layoutSections?.Invoke();
        }

        internal void OnAnswerGripMouseMove(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }
            // The grip sits above the answer card, so dragging up (smaller Y) gives a positive
            // delta that makes the card taller.
            var delta = form._answerDragY - Cursor.Position.Y;
            // Moves under 3 px are ignored without moving the anchor, so slow drags still add up
            // until they pass the threshold.
            if (Math.Abs(delta) < 3)
            {
                return;
            }
            // The lower bound is 100, but the upper bound never drops below 120. This keeps the
            // clamp range valid when the content area is short.
            form._answerCardHeight = Math.Clamp(form._answerCardHeight + delta, 100, Math.Max(120, contentPanel.ClientSize.Height - 150));
            form._answerDragY = Cursor.Position.Y;
            form._layoutSections?.Invoke();
        }

        internal void LayoutStatusLine()
        {
            // The audio button is right-aligned 24 px down, and the knowledge button sits 6 px to
            // its left; the capture timer is then placed around them.
            audioButton.Location = new Point(statusLine.ClientSize.Width - audioButton.Width, 24);
            form._knowledgeButton.Location = new Point(statusLine.ClientSize.Width - audioButton.Width - form._knowledgeButton.Width - 6, 24);
            form.LayoutStatusLineForCaptureTimer();
        }

        internal void OnStatusLineResize(object sender, EventArgs e)
        {
            LayoutStatusLine();
        }

        internal void OnStatusLineRelayout(object sender, EventArgs e)
        {
            LayoutStatusLine();
        }

        internal void LayoutSections()
        {
            // Normal mode keeps an 18 px margin on every side, hence the 36 subtracted from each
            // dimension.
            const int left = 18;
            const int top = 18;
            var width = Math.Max(0, root.ClientSize.Width - 36);
            var height = Math.Max(0, root.ClientSize.Height - 36);
            header.Visible = statusLine.Visible = footer.Visible = !form._hintFocusMode;

            if (form._hintFocusMode)
            {
                // Focus mode gives the whole root to the answer card, hides every other section
                // and its grips, and returns before the normal layout.
                body.Bounds = new Rectangle(0, 0, root.ClientSize.Width, root.ClientSize.Height);
                var focusWidth = body.ClientSize.Width;
                var focusHeight = body.ClientSize.Height;
                form._knowledgePanel.Bounds = Rectangle.Empty;
                form._knowledgeWidthGrip.Visible = form._knowledgeHeightGrip.Visible = false;
                contentPanel.Bounds = new Rectangle(0, 0, focusWidth, focusHeight);
                questionHeading.Visible = form._questionHistoryButton.Visible = form._question.Visible = false;
                form._questionResizeGrip.Visible = form._questionWidthGrip.Visible = false;
                form._translationToggle.Visible = form._translationLanguageButton.Visible = false;
                translationPanel.Visible = form._translationResizeGrip.Visible = form._translationWidthGrip.Visible = false;
                form._answerResizeGrip.Visible = form._answerWidthGrip.Visible = false;
                form._answerCard.Bounds = new Rectangle(0, 0, focusWidth, focusHeight);
                // The heading leaves 268 px on the right for the technical-mode, expand, language
                // and focus buttons.
                answerHeading.Bounds = new Rectangle(14, 10, Math.Max(0, focusWidth - 268), 28);
                form._technicalModeButton.Location = new Point(Math.Max(0, focusWidth - 220), 10);
                form._expandHintButton.Location = new Point(Math.Max(0, focusWidth - 138), 10);
                form._promptLanguageButton.Bounds = new Rectangle(Math.Max(0, focusWidth - 100), 10, 42, 26);
                focusHintButton.Bounds = new Rectangle(Math.Max(0, focusWidth - 48), 10, 34, 26);
                focusHintButton.AccessibleName = form.Ui("Вернуть основное окно");
                form._answer.Bounds = new Rectangle(14, 42, Math.Max(0, focusWidth - 28), Math.Max(0, focusHeight - 54));
                return;
            }

            // Vertical stack: 46 px header, 54 px status line, 42 px footer at the bottom, and the
            // body fills the rest from 100 px below the top. At a root height of 700, the body
            // starts at y 118 and is 522 tall, and the footer sits at y 640.
            header.Bounds = new Rectangle(left, top, width, 46);
            statusLine.Bounds = new Rectangle(left, top + 46, width, 54);
            footer.Bounds = new Rectangle(left, top + height - 42, width, 42);
            body.Bounds = new Rectangle(left, top + 100, width, Math.Max(0, height - 142));

            var bodyWidth = body.ClientSize.Width;
            var bodyHeight = body.ClientSize.Height;
            var knowledgeVisible = form._knowledgePanel.Visible && !form._hintFocusMode;
            // Using Math.Min(150, bodyHeight) as the lower bound keeps it at or below the upper
            // bound; Math.Clamp throws when min exceeds max. A stored height of zero or less fills
            // the body height.
            var knowledgeWidth = knowledgeVisible
                ? Math.Clamp(form._knowledgePanelWidth, 160, Math.Max(160, bodyWidth - 188))
                : 0;
            var knowledgeHeight = knowledgeVisible
                ? Math.Clamp(form._knowledgePanelHeight <= 0 ? bodyHeight : form._knowledgePanelHeight, Math.Min(150, bodyHeight), Math.Max(0, bodyHeight))
                : 0;
            // The panel is 6 px shorter than its slot so the height grip fits along its bottom
            // edge.
            form._knowledgePanel.Bounds = knowledgeVisible
                ? new Rectangle(0, 0, knowledgeWidth, Math.Max(0, knowledgeHeight - 6))
                : Rectangle.Empty;
            form._knowledgeWidthGrip.Visible = knowledgeVisible;
            form._knowledgeWidthGrip.Bounds = knowledgeVisible
                ? new Rectangle(knowledgeWidth, 0, 8, bodyHeight)
                : Rectangle.Empty;
            form._knowledgeHeightGrip.Visible = knowledgeVisible;
            form._knowledgeHeightGrip.Bounds = knowledgeVisible
                ? new Rectangle(0, Math.Max(0, knowledgeHeight - 6), knowledgeWidth, 6)
                : Rectangle.Empty;
            // The content area starts 8 px right of the knowledge panel, where the width grip
            // sits, and takes the remaining width.
            contentPanel.Bounds = new Rectangle(
                knowledgeVisible ? knowledgeWidth + 8 : 0,
                0,
                Math.Max(0, bodyWidth - knowledgeWidth - (knowledgeVisible ? 8 : 0)),
                bodyHeight);

            var contentWidth = contentPanel.ClientSize.Width;
            var contentHeight = contentPanel.ClientSize.Height;
            questionHeading.Visible = form._questionHistoryButton.Visible = form._question.Visible = true;
            form._questionResizeGrip.Visible = form._questionWidthGrip.Visible = true;
            form._translationToggle.Visible = form._translationLanguageButton.Visible = true;
            focusHintButton.Text = "⛶";
            focusHintButton.AccessibleName = form.Ui("Развернуть только подсказку");

            // Zero or less means full width; the Min guard on the lower bound keeps Math.Clamp
            // valid when the content is narrower than 120.
            var questionWidth = Math.Clamp(form._questionWidth <= 0 ? contentWidth : form._questionWidth, Math.Min(120, contentWidth), Math.Max(0, contentWidth));
            var translationWidth = Math.Clamp(form._translationWidth <= 0 ? contentWidth : form._translationWidth, Math.Min(120, contentWidth), Math.Max(0, contentWidth));
            var answerWidth = Math.Clamp(form._answerWidth <= 0 ? contentWidth : form._answerWidth, Math.Min(120, contentWidth), Math.Max(0, contentWidth));

            // The heading leaves 56 px for the 48 px history button and an 8 px gap.
            questionHeading.Bounds = new Rectangle(0, 0, Math.Max(0, contentWidth - 48 - 8), 24);
            form._questionHistoryButton.Bounds = new Rectangle(Math.Max(0, contentWidth - 48), 0, 48, 24);
            form._question.Bounds = new Rectangle(0, 24, questionWidth, form._questionHeight);
            form._questionResizeGrip.Bounds = new Rectangle(0, 24 + form._questionHeight, questionWidth, 6);
            form._questionWidthGrip.Bounds = new Rectangle(Math.Max(0, questionWidth - 6), 24, 6, Math.Max(24, form._questionHeight));

            // The translation row starts below the question and its 6 px resize grip: 24 +
            // question height + 6.
            var translationTop = 30 + form._questionHeight;
            form._translationToggle.Bounds = new Rectangle(0, translationTop, Math.Max(0, translationWidth - 72), 28);
            form._translationLanguageButton.Bounds = new Rectangle(Math.Max(0, translationWidth - 66), translationTop, 66, 28);
            var translationPanelTop = translationTop + 34;
            if (form._translationVisible)
            {
                translationPanel.Visible = true;
                translationPanel.Bounds = new Rectangle(0, translationPanelTop, translationWidth, form._translationPanelHeight);
                form._translationResizeGrip.Visible = true;
                form._translationResizeGrip.Bounds = new Rectangle(0, translationPanelTop + form._translationPanelHeight, translationWidth, 6);
                form._translationWidthGrip.Visible = true;
                form._translationWidthGrip.Bounds = new Rectangle(Math.Max(0, translationWidth - 6), translationTop, 6, 34 + form._translationPanelHeight);
            }
            else
            {
                translationPanel.Visible = false;
                translationPanel.Bounds = Rectangle.Empty;
                form._translationResizeGrip.Visible = false;
                form._translationResizeGrip.Bounds = Rectangle.Empty;
                form._translationWidthGrip.Visible = false;
                form._translationWidthGrip.Bounds = Rectangle.Empty;
            }

            // The answer card's stored height is a preference. It starts at the content height
            // minus that height and 8 px of grip, but never above the bottom of the translation
            // section. With content 600, card 300, no translation and a 100 px question, answerTop
            // is 292; with a 300 px question it becomes 364 and the card shrinks to 228.
            var answerTop = Math.Max(
                form._translationVisible ? translationPanelTop + form._translationPanelHeight + 14 : translationTop + 34,
                contentHeight - form._answerCardHeight - 8);
            form._answerResizeGrip.Bounds = new Rectangle(0, answerTop, answerWidth, 8);
            form._answerCard.Bounds = new Rectangle(0, answerTop + 8, answerWidth, Math.Max(0, contentHeight - answerTop - 8));
            form._answerWidthGrip.Bounds = new Rectangle(Math.Max(0, answerWidth - 6), answerTop + 8, 6, Math.Max(0, contentHeight - answerTop - 8));
            answerHeading.Bounds = new Rectangle(14, 12, Math.Max(0, answerWidth - 268), 26);
            form._technicalModeButton.Location = new Point(Math.Max(0, answerWidth - 220), 12);
            form._expandHintButton.Location = new Point(Math.Max(0, answerWidth - 138), 12);
            // These two buttons keep at least 14 px from the left edge, while the technical and
            // expand buttons may go down to 0.
            form._promptLanguageButton.Bounds = new Rectangle(Math.Max(14, answerWidth - 100), 12, 42, 26);
            focusHintButton.Bounds = new Rectangle(Math.Max(14, answerWidth - 58), 12, 34, 26);
            // The answer text is inset 14 px at each side and starts 40 px down, below the heading
            // row; 52 px of the card height is taken by that offset plus the bottom margin.
            form._answer.Bounds = new Rectangle(14, 40, Math.Max(0, answerWidth - 28), Math.Max(0, form._answerCard.ClientSize.Height - 52));
            // Header and status line are laid out last because their children depend on the bounds
            // just assigned.
            LayoutHeader();
            LayoutStatusLine();
        }

        internal void OnRootResize(object sender, EventArgs e)
        {
            LayoutSections();
        }
    }
}
