/*
 * Runs the overlay window for live call capture, turning transcription messages into on-screen
 * hints and handling border resizing and a show/hide hotkey through raw window messages. It also
 * pairs an account by one-time code and runs the billed capture session: it starts and stops the
 * audio transcriber, reports session start and end to the server, and counts the remaining balance
 * down locally. Capture state lives in shared fields that the start path sets, the timers read and
 * the stop path clears. Server balance syncs correct the local countdown by the change in minutes
 * instead of restarting it.
 */
using System.Diagnostics;

namespace DraneLia.Desktop;

internal sealed partial class OverlayForm : Form
{
    /// <summary>
    /// Entry point for messages from the audio transcriber. Status messages only update the status
    /// line. Transcript messages either go to the turn-based path or grow a standalone transcript
    /// that is re-sent for a hint after every chunk.
    /// </summary>
    internal void Accept(OverlayPayload message)
    {
        // Messages can still arrive after the form is closed, and touching disposed controls would
        // throw.
        if (IsDisposed)
        {
            return;
        }

        switch (message.Type)
        {
            case "SYSTEM_AUDIO_STATUS":
                // Prefers the human-readable message, then the raw status, then a fixed default
                // text.
                _callStatus.Text = message.Message ?? message.Status ?? "Системный звук";
                return;
            case "SYSTEM_AUDIO_TRANSCRIPT":
                // Blank chunks are dropped before they can reset the transcript or start a hint
                // request.
                if (string.IsNullOrWhiteSpace(message.Text))
                {
                    return;
                }
                // A chunk that carries a transcript event goes to the turn-based handler, and the
                // standalone transcript is left unchanged.
                if (!string.IsNullOrWhiteSpace(message.TranscriptEvent))
                {
                    AcceptFluxTranscript(message);
                    return;
                }

                var chunk = message.Text.Trim();
                // A chunk marked as the end of a turn always starts a new question. Otherwise the
                // merge decision depends on the current transcript, the reported speech gap and
                // the merge threshold.
                var joinWithPrevious = !message.IsTurnFinal && ShouldMergeTranscript(_standaloneTranscript, message.SpeechGapMs, TranscriptMergeGapMs);
                _standaloneTranscript = joinWithPrevious
                    ? _standaloneTranscript.TrimEnd() + " " + chunk
                    : chunk;
                // When the chunk is merged, the existing history entry is passed back so that the
                // question is updated in place. Passing null records a new entry.
                _standaloneCurrentHistoryEntry = RememberQuestion(
                    _standaloneTranscript,
                    joinWithPrevious ? _standaloneCurrentHistoryEntry : null);
                _callStatus.Text = "Речь распознана · готовлю подсказку…";
                // Fire-and-forget: each chunk starts its own hint request with the full transcript
                // so far. Nothing here waits for or cancels earlier requests.
                _ = GenerateStandaloneHintAsync(_standaloneTranscript, _standaloneCurrentHistoryEntry);
                return;
        }
    }

    /// <summary>
    /// The overlay can appear without taking keyboard focus from the window that is active.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Custom border handling: it resolves which edge the cursor is on, sets the matching cursor,
    /// and drives a manual resize with mouse capture. It also handles the global hotkey that hides
    /// and shows the form.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        // Hit-testing uses a 10-pixel band inside the window rectangle, in screen coordinates.
        if (message.Msg == WmNcHitTest)
        {
            GetWindowRect(Handle, out var bounds);
            // The screen point is packed into LParam, x in the low 16 bits and y in the high 16
            // bits. The cast to short keeps negative coordinates on monitors left of or above the
            // primary one.
            var x = unchecked((short)(long)message.LParam);
            var y = unchecked((short)((long)message.LParam >> 16));
            var left = x - bounds.Left <= 10;
            var right = bounds.Right - x <= 10;
            var top = y - bounds.Top <= 10;
            var bottom = bounds.Bottom - y <= 10;

            // Corners are tested before single edges, so a point that is within 10 px of both the
            // top and the left border resizes diagonally.
            if (top && left) { message.Result = (IntPtr)HtTopLeft; return; }
            if (top && right) { message.Result = (IntPtr)HtTopRight; return; }
            if (bottom && left) { message.Result = (IntPtr)HtBottomLeft; return; }
            if (bottom && right) { message.Result = (IntPtr)HtBottomRight; return; }
            if (left) { message.Result = (IntPtr)HtLeft; return; }
            if (right) { message.Result = (IntPtr)HtRight; return; }
            if (top) { message.Result = (IntPtr)HtTop; return; }
            if (bottom) { message.Result = (IntPtr)HtBottom; return; }
        }

        // The low word of LParam holds the hit-test result computed above. It is mapped to a
        // system cursor id, and 0 means use the default handling.
        if (message.Msg == 32)
        {
            var hitTest = unchecked((short)(long)message.LParam);
            var cursor = hitTest switch
            {
                HtLeft or HtRight => 32644,
                HtTop or HtBottom => 32645,
                HtTopLeft or HtBottomRight => 32642,
                HtTopRight or HtBottomLeft => 32643,
                _ => 0
            };
            if (cursor != 0)
            {
                SetCursor(LoadCursor(IntPtr.Zero, cursor));
                // A non-zero result tells Windows that the cursor has been set, so the default
                // handler does not reset it.
                message.Result = (IntPtr)1;
                return;
            }
        }

        if (message.Msg == WmNcLButtonDown)
        {
            // For non-client clicks, WParam holds the hit-test code from the hit-test branch
            // above.
            var hitTest = message.WParam.ToInt32();
            if (TryGetResizeEdges(hitTest, out var edges))
            {
                BeginResize(edges);
                return;
            }
        }

        // Fallback for presses that reach the client area within 10 px of the form's border, so
        // resizing still starts there.
        if (message.Msg == WmLButtonDown && TryGetResizeEdgesAt(Cursor.Position, out var fallbackEdges))
        {
            BeginResize(fallbackEdges);
            return;
        }

        // While resizing, mouse moves are used only to resize the form and are not passed to base
        // handling.
        if (message.Msg == WmMouseMove && _resizing)
        {
            UpdateResize();
            return;
        }

        if (message.Msg is WmNcLButtonUp or WmLButtonUp && _resizing)
        {
            EndResize();
            return;
        }

        // If capture is taken away, for example by another window, the resize ends. The message
        // still falls through to base handling.
        if (message.Msg == WmCaptureChanged && _resizing)
        {
            _resizing = false;
            _resizeEdges = ResizeEdges.None;
        }

        // The hotkey toggles visibility. A visible form gets hidden and a hidden one is shown
        // again.
        if (message.Msg == WmHotKey && message.WParam.ToInt32() == HotKeyId)
        {
            SetHiddenByUser(Visible);
            return;
        }

        base.WndProc(ref message);
    }

    /// <summary>
    /// Converts a hit-test code into the edges that it moves. Any code that is not a border or
    /// corner returns false.
    /// </summary>
    private static bool TryGetResizeEdges(int hitTest, out ResizeEdges edges)
    {
        edges = hitTest switch
        {
            HtLeft => ResizeEdges.Left,
            HtRight => ResizeEdges.Right,
            HtTop => ResizeEdges.Top,
            HtBottom => ResizeEdges.Bottom,
            HtTopLeft => ResizeEdges.Left | ResizeEdges.Top,
            HtTopRight => ResizeEdges.Top | ResizeEdges.Right,
            HtBottomLeft => ResizeEdges.Left | ResizeEdges.Bottom,
            HtBottomRight => ResizeEdges.Right | ResizeEdges.Bottom,
            _ => ResizeEdges.None
        };

        return edges != ResizeEdges.None;
    }

    /// <summary>
    /// Same 10-pixel test as in WndProc, but against the form's Bounds. Flags are OR-ed, so a
    /// corner yields two edges.
    /// </summary>
    private bool TryGetResizeEdgesAt(Point screenPoint, out ResizeEdges edges)
    {
        var left = screenPoint.X - Left <= 10;
        var right = Right - screenPoint.X <= 10;
        var top = screenPoint.Y - Top <= 10;
        var bottom = Bottom - screenPoint.Y <= 10;
        edges = (left ? ResizeEdges.Left : ResizeEdges.None)
            | (right ? ResizeEdges.Right : ResizeEdges.None)
            | (top ? ResizeEdges.Top : ResizeEdges.None)
            | (bottom ? ResizeEdges.Bottom : ResizeEdges.None);
        return edges != ResizeEdges.None;
    }

    /// <summary>
    /// The cursor position and bounds are stored at the start of the drag, and every later update
    /// is computed against them rather than incrementally. Mouse capture keeps move and button-up
    /// messages coming when the cursor leaves the form.
    /// </summary>
    private void BeginResize(ResizeEdges edges)
    {
        _resizing = true;
        _resizeEdges = edges;
        _resizeStartCursor = Cursor.Position;
        _resizeStartBounds = Bounds;
        SetCapture(Handle);
    }

    /// <summary>
    /// Left and top edges move the origin and are capped so that the size never drops below
    /// MinimumSize. Example: start X=100 and Width=400 (Right=500), minimum width 300, dragging the
    /// left edge by +150 gives X=min(200,250)=200 and Width=300.
    /// </summary>
    private void UpdateResize()
    {
        var deltaX = Cursor.Position.X - _resizeStartCursor.X;
        var deltaY = Cursor.Position.Y - _resizeStartCursor.Y;
        var next = _resizeStartBounds;
        if ((_resizeEdges & ResizeEdges.Left) != 0)
        {
            next.X = Math.Min(_resizeStartBounds.Right - MinimumSize.Width, _resizeStartBounds.X + deltaX);
            next.Width = _resizeStartBounds.Right - next.X;
        }
        if ((_resizeEdges & ResizeEdges.Right) != 0)
        {
            // The right and bottom edges change only the size, which never goes below the minimum.
            next.Width = Math.Max(MinimumSize.Width, _resizeStartBounds.Width + deltaX);
        }
        if ((_resizeEdges & ResizeEdges.Top) != 0)
        {
            next.Y = Math.Min(_resizeStartBounds.Bottom - MinimumSize.Height, _resizeStartBounds.Y + deltaY);
            next.Height = _resizeStartBounds.Bottom - next.Y;
        }
        if ((_resizeEdges & ResizeEdges.Bottom) != 0)
        {
            next.Height = Math.Max(MinimumSize.Height, _resizeStartBounds.Height + deltaY);
        }
        Bounds = next;
    }

    /// <summary>
    /// Must run on button-up, otherwise capture stays held and every later mouse move keeps
    /// resizing the form.
    /// </summary>
    private void EndResize()
    {
        _resizing = false;
        _resizeEdges = ResizeEdges.None;
        ReleaseCapture();
    }

    /// <summary>
    /// The flag records that the user hid the form, as opposed to any other hide.
    /// </summary>
    private void SetHiddenByUser(bool hidden)
    {
        _hiddenByUser = hidden;
        if (hidden)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Depends on the tray setting: either hide the form fully or use a normal taskbar minimize.
    /// </summary>
    private void MinimizeWindow()
    {
        if (_minimizeToTray)
        {
            Hide();
        }
        else
        {
            WindowState = FormWindowState.Minimized;
        }
    }

    /// <summary>
    /// Show alone would leave a minimized form minimized, so the state is reset and the form is
    /// focused.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// When a token is already stored, the account view opens instead. Otherwise a modal dialog
    /// asks for a one-time code, and a pairing request is made only when exactly six characters
    /// remain after trimming.
    /// </summary>
    private async Task ConnectAccountAsync(Button accountButton)
    {
        if (!string.IsNullOrEmpty(DesktopApiClient.ReadToken()))
        {
            await ShowAccountAsync();
            return;
        }

        using var dialog = CreateModalDialog(
            "Подключение аккаунта",
            410,
            235);
        var instructions = new Label
        {
            Text = "Создайте одноразовый код в кабинете, затем введите его здесь.",
            Location = new Point(24, 62),
            Size = new Size(360, 38),
            ForeColor = Color.FromArgb(202, 213, 230)
        };
        var openButton = new LinkLabel
        {
            Text = "Открыть страницу подключения ↗",
            AutoSize = true,
            Location = new Point(24, 107),
            LinkColor = Color.FromArgb(51, 202, 225),
            ActiveLinkColor = Color.FromArgb(100, 220, 240)
        };
        openButton.Click += (_, _) => Process.Start(new ProcessStartInfo("https://portal.example/dashboard/extension")
        {
            UseShellExecute = true
        });
        var codeInput = new TextBox
        {
            Location = new Point(24, 145),
            Width = 190,
            Height = 38,
            MaxLength = 6,
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center,
            BackColor = Color.FromArgb(16, 23, 36),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        var connectButton = CreateDialogButton("Подключить", new Point(236, 145), new Size(148, 38));
        connectButton.DialogResult = DialogResult.OK;
        dialog.Controls.AddRange([instructions, openButton, codeInput, connectButton]);
        dialog.AcceptButton = connectButton;
        ApplyUiLanguage(dialog);

        // Cancelling the dialog, or entering a code that is not six characters after trimming,
        // returns silently with no error shown.
        if (dialog.ShowDialog(this) != DialogResult.OK || codeInput.Text.Trim().Length != 6)
        {
            return;
        }

        try
        {
            // When pairing succeeds, the header button and status line are updated before the
            // account view opens. Any failure, including in the account view, ends in an error
            // box.
            await DesktopApiClient.PairAsync(codeInput.Text.Trim());
            accountButton.Text = Ui("Аккаунт");
            _callStatus.Text = Ui("Аккаунт подключён · приложение готово к звонку");
            await ShowAccountAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "Не удалось подключить аккаунт",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Starts or stops system-audio capture, depending on whether a transcriber is running, and
    /// keeps the billing session on the server in step with it.
    /// </summary>
    private async Task ToggleStandaloneAudioAsync(Button button)
    {
        // Stop path. Both timers are stopped first, so the countdown cannot trigger another stop
        // during the awaits below.
        if (_standaloneAudio is not null)
        {
            button.Enabled = false;
            SetCaptureButtonVisual(capturing: false, starting: true);
            _captureTimer.Stop();
            _balanceSyncTimer.Stop();
            // Both values are copied to locals before any await, so the end report uses this
            // session's id even if the fields change in the meantime.
            var transcriber = _standaloneAudio;
            var currentSessionId = _standaloneSessionId;
            try
            {
                await transcriber.StopAsync();
            }
            catch (Exception exception)
            {
                _callStatus.Text = Ui("Не удалось остановить захват") + ": " + exception.Message;
            }
            finally
            {
                // The transcriber is disposed and cleared even if StopAsync threw, so the next
                // click always takes the start path.
                transcriber.Dispose();
                _standaloneAudio = null;
                SetCaptureButtonVisual(capturing: false);
            }

            try
            {
                // An end report is sent only for a session whose start report succeeded. The
                // server's remaining seconds then replace the local balance.
                if (currentSessionId is not null && _captureSessionTracked)
                {
                    var tracking = await DesktopApiClient.TrackSessionAsync("end", currentSessionId);
                    if (tracking.RemainingSeconds is { } endRemainingSeconds)
                    {
                        _captureStartBalanceSeconds = endRemainingSeconds;
                    }
                }
            }
            catch (Exception exception)
            {
                _callStatus.Text = Ui("Не удалось обновить баланс") + ": " + exception.Message;
            }

            _captureSessionTracked = false;
            _standaloneSessionId = null;
            _captureTimeLabel.Visible = false;
            LayoutStatusLineForCaptureTimer();
            // Balance polling resumes only while an account token is stored.
            if (!string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken()))
            {
                _balanceSyncTimer.Start();
                _ = SyncCaptureBalanceAsync();
            }
            button.Enabled = true;
            if (!IsDisposed)
            {
                _callStatus.Text = Ui("Готово к звонку · приложение");
            }
            return;
        }

        // Capture requires a paired account, and no session id is created without one.
        if (string.IsNullOrEmpty(DesktopApiClient.ReadToken()))
        {
            MessageBox.Show(
                "Сначала подключите аккаунт через одноразовый код.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        button.Enabled = false;
        SetCaptureButtonVisual(capturing: false, starting: true);
        var startSessionId = Guid.NewGuid().ToString("N");
        _standaloneSessionId = startSessionId;
        // Resets all per-call transcript state, both the turn-based fields and the standalone
        // ones, so that a new call never joins text from the previous one.
        _fluxCurrentTurnIndex = -1;
        _fluxCurrentTurnTranscript = string.Empty;
        _fluxCommittedTranscript = string.Empty;
        _fluxLastHintTranscript = string.Empty;
        _fluxLastTurnEndedAt = null;
        _standaloneTranscript = string.Empty;
        _standaloneCurrentHistoryEntry = null;
        try
        {
            // Fire-and-forget: the knowledge cache loads in parallel with starting audio.
            _ = LoadKnowledgeCacheAsync();
            _standaloneAudio = new SystemAudioTranscriber(-1, startSessionId, _recognitionLanguage, HandleStandaloneMessage);
            // The callback reports the session start to the server and, with the server's answer,
            // arms the countdown and both timers.
            await _standaloneAudio.StartAsync(async () =>
            {
                var tracking = await DesktopApiClient.TrackSessionAsync(
                    "start",
                    startSessionId,
                    _standaloneAudio?.RecognitionProvider);
                _captureLastSyncedBalanceMinutes = tracking.BalanceMinutes;
                // When no remaining seconds are reported, whole minutes are used. For example, 12
                // minutes becomes 720 seconds.
                _captureStartBalanceSeconds = tracking.RemainingSeconds ?? tracking.BalanceMinutes * 60L;
                _captureIsBillable = tracking.IsBillable;
                _captureIsUnlimited = tracking.IsUnlimited;
                _captureStartedAt = DateTimeOffset.UtcNow;
                // This flag is what later allows an end report and lets the timer and balance sync
                // treat the session as billed.
                _captureSessionTracked = true;
                _captureTimeLabel.Visible = true;
                LayoutStatusLineForCaptureTimer();
                UpdateCaptureTimer();
                _captureTimer.Start();
                _balanceSyncTimer.Start();
            });
            SetCaptureButtonVisual(capturing: true);
            _callStatus.Text = Ui("Слушаю системный вывод · звук звонка");
        }
        catch (InsufficientMinutesException)
        {
            // Cleanup for the case where the balance is too low. It reports the end only if the
            // start was recorded, then resets the same state as a normal stop and shows the
            // balance dialog.
            _captureTimer.Stop();
            _balanceSyncTimer.Stop();
            if (_standaloneAudio is not null)
            {
                _standaloneAudio.Dispose();
                _standaloneAudio = null;
            }
            if (_captureSessionTracked)
            {
                try
                {
                    await DesktopApiClient.TrackSessionAsync("end", startSessionId);
                }
                catch
                {
                    // Ignore tracking errors — we're going to reject this call anyway.
                }
            }
            _captureSessionTracked = false;
            _standaloneSessionId = null;
            _captureTimeLabel.Visible = false;
            LayoutStatusLineForCaptureTimer();
            SetCaptureButtonVisual(capturing: false);
            ShowInsufficientMinutesDialog();
            return;
        }
        catch (Exception exception)
        {
            _captureTimer.Stop();
            _balanceSyncTimer.Stop();
            if (_standaloneAudio is not null)
            {
                _standaloneAudio.Dispose();
                _standaloneAudio = null;
            }
            if (_captureSessionTracked)
            {
                try
                {
                    await DesktopApiClient.TrackSessionAsync("end", startSessionId);
                }
                catch
                {
                    // Ignore tracking errors — we're going to surface the original failure below.
                }
            }
            _captureSessionTracked = false;
            _standaloneSessionId = null;
            _captureTimeLabel.Visible = false;
            LayoutStatusLineForCaptureTimer();
            SetCaptureButtonVisual(capturing: false);
            var detail = exception.Message;
            // When authentication fails, the stored token and account details are cleared and the
            // user is asked to pair again. The detail text is emptied so that a second notice
            // dialog does not follow.
            if (exception is DesktopAuthenticationException)
            {
                DesktopApiClient.ClearToken();
                _accountEmail = string.Empty;
                _accountButton.Text = Ui("Войти");
                UpdateHeaderAccountSummary(string.Empty);
                await ShowAuthenticationRequiredAsync("Подключение к аккаунту истекло или было отозвано. Подключите приложение снова по новому коду.");
                detail = string.Empty;
            }
            _callStatus.Text = Ui("Не удалось начать захват") + ": " + exception.Message;
            if (!string.IsNullOrEmpty(detail))
            {
                ShowNoticeDialog("Не удалось начать захват", detail);
            }
        }
        finally
        {
            // The button is re-enabled on every start outcome, unless the form was closed during
            // the awaits.
            if (!IsDisposed)
            {
                button.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Gives the status line the full width of its parent, at least 110 px, and then asks the
    /// header to lay out again if a layout callback is set.
    /// </summary>
    private void LayoutStatusLineForCaptureTimer()
    {
        var parent = _captureTimeLabel.Parent;
        if (parent is null)
        {
            return;
        }

        _callStatus.Location = new Point(0, 1);
        _callStatus.Width = Math.Max(110, parent.ClientSize.Width);
        _captureTimeLabel.Visible = false;
        _layoutHeaderButtons?.Invoke();
    }

    /// <summary>
    /// Shows the given text followed by either the account email or a default label. The summary is
    /// hidden when no token is stored.
    /// </summary>
    private void UpdateHeaderAccountSummary(string balanceText)
    {
        if (_headerAccountSummary is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken()))
        {
            _headerAccountSummary.Visible = false;
            return;
        }
        var account = string.IsNullOrWhiteSpace(_accountEmail) ? Ui("Аккаунт подключён") : _accountEmail;
        _headerAccountSummary.Text = balanceText + "  ·  " + account;
        _headerAccountSummary.Visible = true;
        _layoutHeaderButtons?.Invoke();
    }

    /// <summary>
    /// The language button shows a fresh context menu on every click. The current language is
    /// marked with a check, and choosing an item passes its code to the setter.
    /// </summary>
    private Button CreateLanguageButton(Func<string> getLanguage, Action<string> setLanguage)
    {
        var button = CreateHeaderButton("EN", 42);
        button.Size = new Size(42, 26);
        button.Font = new Font("Segoe UI Semibold", 8f);
        button.AccessibleName = Ui("Выбрать язык");
        button.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(20, 29, 45),
                ForeColor = Color.FromArgb(230, 237, 248),
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9f)
            };
            (string Code, string Name)[] languages =
            [
                ("ru", "Русский"),
                ("uk", "Українська"),
                ("en", "English")
            ];
            foreach (var language in languages)
            {
                // Copying the code into a local inside the loop gives each item's handler its own
                // value.
                var code = language.Code;
                menu.Items.Add((getLanguage() == code ? "✓  " : "    ") + language.Name).Click += (_, _) =>
                {
                    setLanguage(code);
                    UpdateQuickLanguageButtons();
                };
            }
            // Disposal is posted to run later, outside the menu's own Closed event. The check and
            // the catch cover a form that was closed or lost its handle in the meantime.
            menu.Closed += (_, _) =>
            {
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            if (!menu.IsDisposed)
                            {
                                menu.Dispose();
                            }
                        }));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            };
            menu.Show(button, new Point(0, button.Height));
        };
        return button;
    }

    /// <summary>
    /// Shows the output and translation language codes in upper case on their buttons, for any
    /// buttons that exist.
    /// </summary>
    private void UpdateQuickLanguageButtons()
    {
        if (_promptLanguageButton is not null)
        {
            _promptLanguageButton.Text = _outputLanguage.ToUpperInvariant();
        }

        if (_translationLanguageButton is not null)
        {
            _translationLanguageButton.Text = _translationLanguage.ToUpperInvariant();
        }
    }

    private void UpdateTechnicalModeButton()
    {
        _technicalModeButton.Text = _technicalMode
            ? Ui("Тех. режим") + " · ON"
            : Ui("Тех. режим");
        _technicalModeButton.BackColor = _technicalMode
            ? Color.FromArgb(42, 58, 112)
            : Color.FromArgb(20, 29, 45);
        _technicalModeButton.FlatAppearance.BorderColor = _technicalMode
            ? Color.FromArgb(111, 134, 255)
            : Color.FromArgb(42, 54, 75);
        _technicalModeButton.AccessibleName = _technicalMode
            ? Ui("Технический режим включён")
            : Ui("Включить технический режим интервью");
    }

    /// <summary>
    /// Switches a compact hint-only view on or off. Turning it on saves the bounds and the
    /// knowledge panel's visibility, lowers the minimum size and fits the window into the screen.
    /// Turning it off restores them, and both cases save the settings.
    /// </summary>
    private void ToggleHintFocusMode()
    {
        if (!_hintFocusMode)
        {
            _windowBoundsBeforeHintFocus = Bounds;
            _knowledgeVisibleBeforeHintFocus = _knowledgePanel.Visible;
            _hintFocusMode = true;
            _knowledgePanel.Visible = false;
            MinimumSize = new Size(300, 160);

            var workingArea = Screen.FromControl(this).WorkingArea;
            // Size is clamped to 320–500 × 180–300. Example: from 800×600 at X=1700 on a 1920-wide
            // working area, width becomes 500 and X is clamped to 1420 so the window stays on
            // screen.
            var width = Math.Min(500, Math.Max(320, _windowBoundsBeforeHintFocus.Width));
            var height = Math.Min(300, Math.Max(180, _windowBoundsBeforeHintFocus.Height));
            Bounds = new Rectangle(
                Math.Clamp(_windowBoundsBeforeHintFocus.X, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - width)),
                Math.Clamp(_windowBoundsBeforeHintFocus.Y, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - height)),
                width,
                height);
        }
        else
        {
            _hintFocusMode = false;
            _knowledgePanel.Visible = _knowledgeVisibleBeforeHintFocus;
            MinimumSize = new Size(400, 390);
            // Previous bounds are restored only if a real size was saved before.
            if (_windowBoundsBeforeHintFocus.Width > 0 && _windowBoundsBeforeHintFocus.Height > 0)
            {
                Bounds = _windowBoundsBeforeHintFocus;
            }
        }

        _layoutSections?.Invoke();
        SaveSettings();
    }

    /// <summary>
    /// Three button states: "starting" wins over the capturing flag, then "capturing", then idle.
    /// The button may not exist yet or may already be disposed.
    /// </summary>
    private void SetCaptureButtonVisual(bool capturing, bool starting = false)
    {
        var button = _captureButton;
        if (button is null || button.IsDisposed)
        {
            return;
        }

        if (starting)
        {
            button.Text = "◌  " + Ui("Запуск…");
            button.BackColor = Color.FromArgb(176, 123, 31);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(196, 143, 46);
            button.FlatAppearance.BorderColor = Color.FromArgb(246, 190, 79);
            button.AccessibleName = Ui("Запускается захват звука");
        }
        else if (capturing)
        {
            button.Text = Ui("Остановить распознавание");
            button.BackColor = Color.FromArgb(220, 57, 73);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(237, 75, 90);
            button.FlatAppearance.BorderColor = Color.FromArgb(255, 116, 126);
            button.AccessibleName = Ui("Остановить распознавание");
        }
        else
        {
            button.Text = Ui("Начать распознавание");
            button.BackColor = Color.FromArgb(224, 43, 61);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(244, 62, 78);
            button.FlatAppearance.BorderColor = Color.FromArgb(255, 116, 126);
            button.AccessibleName = Ui("Начать распознавание");
        }
    }

    /// <summary>
    /// Refreshes the balance text on every tick. Unlimited accounts show a fixed label. A
    /// non-billable session shows the start balance without counting down. A billable one counts
    /// down and stops capture when it reaches zero.
    /// </summary>
    private void UpdateCaptureTimer()
    {
        if (!_captureSessionTracked || _standaloneSessionId is null)
        {
            return;
        }

        if (_captureIsUnlimited)
        {
            _captureTimeLabel.Text = Ui("Безлимитный доступ");
            UpdateHeaderAccountSummary(_captureTimeLabel.Text);
            if (_accountBalanceLabel is not null)
            {
                _accountBalanceLabel.Text = _captureTimeLabel.Text;
            }
            return;
        }

        var remainingSeconds = _captureIsBillable
            ? GetCaptureRemainingSeconds()
            : _captureStartBalanceSeconds;
        _captureTimeLabel.Text = FormatCaptureBalance(remainingSeconds);
        UpdateHeaderAccountSummary(_captureTimeLabel.Text);
        if (_accountBalanceLabel is not null)
        {
            _accountBalanceLabel.Text = _captureTimeLabel.Text;
        }
        // At zero the timer stops first, so that the toggle (which then takes the stop path) runs
        // only once.
        if (_captureIsBillable && remainingSeconds == 0)
        {
            _captureTimer.Stop();
            if (_captureButton is not null)
            {
                _ = ToggleStandaloneAudioAsync(_captureButton);
            }
        }
    }

    /// <summary>
    /// Elapsed time is clamped to at least 0, so a clock that moves backwards cannot raise the
    /// balance. Example: 720 seconds at start and 125 seconds elapsed gives 595.
    /// </summary>
    private long GetCaptureRemainingSeconds()
    {
        var elapsed = Math.Max(0, (long)(DateTimeOffset.UtcNow - _captureStartedAt).TotalSeconds);
        return Math.Max(0, _captureStartBalanceSeconds - elapsed);
    }

    private long GetDisplayedCaptureBalanceSeconds()
    {
        return _captureIsBillable
            ? GetCaptureRemainingSeconds()
            : _captureStartBalanceSeconds;
    }

    /// <summary>
    /// Polls the server balance. While a session is tracked, a change in server minutes shifts the
    /// local start balance rather than resetting the countdown. Without a session, the header shows
    /// the server balance directly.
    /// </summary>
    private async Task SyncCaptureBalanceAsync()
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken()))
        {
            return;
        }

        try
        {
            var balance = await DesktopApiClient.GetBalanceAsync();
            if (IsDisposed)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(balance.Email))
            {
                _accountEmail = balance.Email;
            }

            if (_captureSessionTracked)
            {
                _captureIsUnlimited = balance.IsUnlimited;
            }

            // Example: last synced 12 minutes and the server now reports 10, so the delta is -120
            // seconds, a start balance of 720 becomes 600, and 10 becomes the new reference.
            if (_captureSessionTracked && !balance.IsUnlimited && balance.BalanceMinutes != _captureLastSyncedBalanceMinutes)
            {
                var deltaSeconds = (balance.BalanceMinutes - _captureLastSyncedBalanceMinutes) * 60L;
                _captureStartBalanceSeconds = Math.Max(0, _captureStartBalanceSeconds + deltaSeconds);
                _captureLastSyncedBalanceMinutes = balance.BalanceMinutes;
            }

            if (_accountWalletLabel is not null && !_accountWalletLabel.IsDisposed)
            {
                _accountWalletLabel.Text = FormatWalletBalance(balance.WalletBalance);
            }

            if (_captureSessionTracked)
            {
                // The countdown is redrawn right away so the change appears before the next timer
                // tick.
                UpdateCaptureTimer();
            }
            else
            {
                UpdateHeaderAccountSummary(FormatBalance(balance));
            }
        }
        catch
        {
            // Keep the last known local countdown.
        }
    }

    /// <summary>
    /// Shows whole minutes and seconds with two digits each. Minutes are not split into hours: 595
    /// gives "09:55" and 3725 gives "62:05".
    /// </summary>
    private string FormatCaptureBalance(long remainingSeconds)
    {
        if (_captureIsUnlimited)
        {
            return Ui("Безлимитный доступ");
        }
        return Ui("Осталось") + ": " + $"{remainingSeconds / 60:00}:{remainingSeconds % 60:00}";
    }
}
