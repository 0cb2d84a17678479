/*
 * Drives the overlay's question, translation and hint panes, plus the notice and settings dialogs
 * built on one borderless dialog template. Live transcript messages enter through
 * AcceptFluxTranscript, which stitches turns into a single question, shows it through SetQuestion,
 * saves it with RememberQuestion and asks for a hint once per distinct transcript. Translations
 * pass through a single-slot queue, LoadQuestionTranslationAsync, which is drained by one worker
 * loop that debounces, paces requests and drops results that no longer match the shown question or
 * target language. Translations are cached on the recent-question entries, so reopening a question
 * in the same language needs no new request. The settings dialog writes its values back to the
 * form's fields only when closed with Save, then re-registers the hotkey and saves the settings.
 */
using System.Text.RegularExpressions;

namespace DraneLia.Desktop;

internal sealed partial class OverlayForm
{
    private void ShowNoticeDialog(string title, string messageText)
    {
        // The caller owns the dialog from CreateModalDialog, so the using disposes it after
        // ShowDialog returns.
        using var dialog = CreateModalDialog(title, 440, 220);
        var message = new Label
        {
            Text = messageText,
            Location = new Point(24, 68),
            Size = new Size(384, 70),
            ForeColor = Color.FromArgb(202, 213, 230),
            Font = new Font("Segoe UI", 9.5f)
        };
        // The button is both the Cancel result and the dialog's CancelButton, so a click and the
        // Escape key both close it.
        var close = CreateDialogButton("Закрыть", new Point(270, 151), new Size(138, 38));
        close.DialogResult = DialogResult.Cancel;
        dialog.Controls.AddRange([message, close]);
        dialog.CancelButton = close;
        // Runs again after the message and button are added, because CreateModalDialog's own call
        // only saw the title bar.
        ApplyUiLanguage(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows a question picked from history together with its saved hint and translation.
    /// </summary>
    private void RestoreSelectedQuestion(RecentQuestion entry)
    {
        // SetQuestion may already have put a cached translation in place or queued a request; the
        // lines below then set the translation pane from this entry alone.
        SetQuestion(entry.Question, translate: true);
        _answer.Text = string.IsNullOrWhiteSpace(entry.Answer) ? Ui("Подсказка для этой фразы ещё не сохранена.") : entry.Answer;
        // A saved translation is shown only if it was made for the current target language;
        // otherwise the waiting placeholder stays until a new one arrives.
        _translatedQuestion.Text = string.IsNullOrWhiteSpace(entry.Translation) || entry.TranslationLanguage != _translationLanguage
            ? Ui("Ожидание перевода…")
            : entry.Translation;
        // Moves the caret to the start so a long saved hint is shown from its top.
        _answer.SelectionStart = 0;
        _answer.ScrollToCaret();

        // Requests a translation only when the pane is visible and the entry has none for this
        // language. A request that SetQuestion already queued for the same text lands in the same
        // single pending slot.
        if (_translationVisible && (string.IsNullOrWhiteSpace(entry.Translation) || entry.TranslationLanguage != _translationLanguage))
            _ = LoadQuestionTranslationAsync(entry.Question);
    }

    /// <summary>
    /// Finds the knowledge item whose Title best matches the question by word overlap, or null when
    /// nothing scores at least 0.78. An exact normalized match returns at once. Otherwise the score
    /// is the larger of 0.85 times the share of the title's words found in the question, and the
    /// Dice coefficient. Example: a 4-word question and a 3-word title sharing all 3 words gives
    /// max(0.85, 6/7≈0.857), which matches; sharing 2 gives max(0.567, 0.571), which does not. On
    /// equal scores the earlier item wins because the comparison is strict.
    /// </summary>
    private DesktopKnowledgeItem? FindBestKnowledgeAnswer(string question)
    {
        var normalized = NormalizeForMatch(question);
        // Inputs shorter than 8 normalized characters are too short to match; this also covers
        // empty and punctuation-only text.
        if (normalized.Length < 8) return null;
        // Ordinal hash sets ignore repeated words, so the overlap counts distinct shared words
        // only.
        var questionWords = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        DesktopKnowledgeItem? best = null;
        var bestScore = 0.0;
        foreach (var candidate in _knowledgeCache)
        {
            var candidateNormalized = NormalizeForMatch(candidate.Title);
            if (candidateNormalized.Length < 8) continue;
            if (candidateNormalized == normalized) return candidate;
            var candidateWords = candidateNormalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            var overlap = questionWords.Intersect(candidateWords, StringComparer.Ordinal).Count();
            // Math.Max(1, …) guards against dividing by zero, although titles under 8 characters
            // are already skipped.
            var containment = (double)overlap / Math.Max(1, candidateWords.Count);
            var dice = 2.0 * overlap / Math.Max(1, questionWords.Count + candidateWords.Count);
            var score = Math.Max(containment * 0.85, dice);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return bestScore >= 0.78 ? best : null;
    }

    /// <summary>
    /// Lowercases the text, keeps runs of letters and digits, drops one-character words and joins
    /// the rest with single spaces. Example: "What's a REST API?" becomes "what rest api".
    /// </summary>
    private static string NormalizeForMatch(string value)
    {
        return string.Join(' ', Regex.Matches(value.ToLowerInvariant(), @"[\p{L}\p{N}]+").Cast<Match>()
            .Select(match => match.Value)
            .Where(word => word.Length > 1));
    }

    /// <summary>
    /// Decides whether a new turn may be joined onto the committed transcript. It is true only when
    /// that text is not blank and the gap is known and between 0 and maximumGapMs inclusive (1800
    /// ms by default). When allowQuestionContinuation is false, a text that ends in a question mark
    /// also blocks the join.
    /// </summary>
    private static bool ShouldMergeTranscript(
        string current,
        long? speechGapMs,
        long maximumGapMs = TranscriptMergeGapMs,
        bool allowQuestionContinuation = false)
    {
        if (string.IsNullOrWhiteSpace(current) || speechGapMs is null || speechGapMs < 0 || speechGapMs > maximumGapMs)
            return false;

        // Strips trailing whitespace, closing quotes and brackets first, so a question mark inside
        // a quote like «…?» still counts as the end.
        var normalized = current.TrimEnd(' ', '\t', '\r', '\n', '"', '\'', '”', '’', ')', ']', '»');
        if (!allowQuestionContinuation && (normalized.EndsWith('?') || normalized.EndsWith('？')))
            return false;

        return true;
    }

    /// <summary>
    /// Handles one live transcript message. Messages without an event name, without text or with a
    /// negative TurnIndex are ignored.
    /// </summary>
    private void AcceptFluxTranscript(OverlayPayload message)
    {
        var transcriptEvent = message.TranscriptEvent;
        var chunk = message.Text?.Trim();
        var turnIndex = message.TurnIndex ?? -1;
        if (string.IsNullOrWhiteSpace(transcriptEvent) || string.IsNullOrWhiteSpace(chunk) || turnIndex < 0)
            return;

        // A different turn index marks a new turn. After an EndOfTurn the index is reset to -1, so
        // the next message always goes through this gap check.
        if (_fluxCurrentTurnIndex != turnIndex)
        {
            // A missing end time gives a null gap, which ShouldMergeTranscript treats as no merge.
            // Negative clock differences are clamped to 0.
            var gap = _fluxLastTurnEndedAt is { } endedAt
                ? Math.Max(0L, (long)(DateTimeOffset.UtcNow - endedAt).TotalMilliseconds)
                : (long?)null;
            // EndOfTurn is the primary boundary. If that event is lost, a long
            // gap still prevents several unrelated questions from being joined.
            if (!ShouldMergeTranscript(
                _fluxCommittedTranscript,
                gap,
                FluxTranscriptMergeGapMs,
                allowQuestionContinuation: true))
            {
                // Starts a fresh question. A null history entry makes the next RememberQuestion
                // call get no existing entry to reuse.
                _fluxCommittedTranscript = string.Empty;
                _standaloneCurrentHistoryEntry = null;
            }
            _fluxCurrentTurnIndex = turnIndex;
            _fluxCurrentTurnTranscript = string.Empty;
        }

        // The chunk replaces the earlier text of the same turn rather than being appended, so each
        // message is taken as the whole turn so far.
        _fluxCurrentTurnTranscript = chunk;
        var transcript = string.Join(' ', new[]
        {
            _fluxCommittedTranscript,
            _fluxCurrentTurnTranscript
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (transcript.Length == 0) return;

        // The message flags and the event name both count, so either source can mark the end of a
        // turn.
        var isEndOfTurn = message.IsTurnFinal || transcriptEvent == "EndOfTurn";
        var isEagerEndOfTurn = message.IsTurnEager || transcriptEvent == "EagerEndOfTurn";
        // Only a final turn asks SetQuestion for an immediate translation, which skips the
        // worker's pacing delay; interim text waits its turn.
        SetQuestion(transcript, translate: true, immediateTranslation: isEndOfTurn);
        _standaloneTranscript = transcript;

        // Interim text only updates the display. If a hint was already produced for different
        // text, it is cleared, the hint generation counter goes up and the last-hint marker is
        // emptied so the finished question gets a new hint.
        if (!isEndOfTurn && !isEagerEndOfTurn)
        {
            if (!string.IsNullOrEmpty(_fluxLastHintTranscript)
                && !string.Equals(_fluxLastHintTranscript, transcript, StringComparison.Ordinal))
            {
                Interlocked.Increment(ref _standaloneHintGeneration);
                _fluxLastHintTranscript = string.Empty;
                _answer.Text = string.Empty;
            }
            _callStatus.Text = "Распознаю вопрос в реальном времени…";
            return;
        }

        // Only a true EndOfTurn commits the text. An eager end of turn saves and hints below but
        // leaves the turn open for more chunks.
        if (isEndOfTurn)
        {
            _fluxCommittedTranscript = transcript;
            _fluxCurrentTurnIndex = -1;
            _fluxCurrentTurnTranscript = string.Empty;
            _fluxLastTurnEndedAt = DateTimeOffset.UtcNow;
        }

        var savedQuestion = RememberQuestion(transcript, _standaloneCurrentHistoryEntry);
        _standaloneCurrentHistoryEntry = savedQuestion;
        // Skips a second hint for the same text, for example when EndOfTurn follows an
        // EagerEndOfTurn with identical words; the history entry above is still refreshed.
        if (string.Equals(_fluxLastHintTranscript, transcript, StringComparison.Ordinal))
            return;
        _fluxLastHintTranscript = transcript;
        GenerateStandaloneHintAsync(transcript, savedQuestion);
    }

    /// <summary>
    /// Flips the translation pane, relabels the toggle and lays the sections out again. A
    /// translation is requested only when the pane becomes visible and the question has at least 3
    /// characters.
    /// </summary>
    private async Task ToggleQuestionTranslationAsync()
    {
        _translationVisible = !_translationVisible;
        _translationToggle.Text = Ui(_translationVisible ? "Скрыть перевод вопроса" : "Показать перевод вопроса");
        _layoutSections?.Invoke();
        _mainRoot?.Invalidate();

        if (_translationVisible && _question.Text.Length >= 3)
            await LoadQuestionTranslationAsync(_question.Text);
    }

    /// <summary>
    /// Shows a question and, when needed, starts its translation. A translation cached on a recent
    /// entry for the current language is applied at once and ends the call, whatever translate
    /// says.
    /// </summary>
    private void SetQuestion(string question, bool translate = true, bool immediateTranslation = false)
    {
        var textChanged = !string.Equals(_question.Text, question, StringComparison.Ordinal);
        _question.Text = question;
        var cached = _recentQuestions.FirstOrDefault(entry => string.Equals(entry.Question, question, StringComparison.Ordinal));
        var cachedTranslation = cached?.TranslationLanguage == _translationLanguage ? cached.Translation : null;
        if (!string.IsNullOrWhiteSpace(cachedTranslation))
        {
            _translatedQuestion.Text = cachedTranslation;
            return;
        }
        // A request goes out only if the text changed or an immediate translation was asked for,
        // translation is wanted and visible, and the text has at least 3 characters.
        if ((textChanged || immediateTranslation) && translate && _translationVisible && question.Length >= 3)
        {
            // Swaps in the translating placeholder only over an empty pane or the waiting
            // placeholder, so an older translation stays visible until the new one streams in.
            if (string.IsNullOrWhiteSpace(_translatedQuestion.Text)
                || _translatedQuestion.Text == Ui("Ожидание перевода…"))
            {
                _translatedQuestion.Text = Ui("Перевожу вопрос…");
            }
            _ = LoadQuestionTranslationAsync(question, immediateTranslation);
        }
    }

    /// <summary>
    /// Puts a question into the single pending slot and starts the worker if none is running. A
    /// newer call overwrites the pending question, while the immediate flag is OR-ed so it survives
    /// until the worker takes it. The returned task is already complete, so awaiting it does not
    /// wait for the translation.
    /// </summary>
    private Task LoadQuestionTranslationAsync(string question, bool immediate = false)
    {
        if (!_translationVisible || question.Length < 3)
            return Task.CompletedTask;

        _pendingTranslationQuestion = question;
        _pendingTranslationImmediate |= immediate;

        if (_translationWorkerRunning)
            return Task.CompletedTask;

        _translationWorkerRunning = true;
        _ = ProcessQuestionTranslationQueueAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Worker loop that drains the pending slot until it is empty, the pane is hidden or the form
    /// is disposed. Each pass waits 180 ms so rapid transcript updates collapse into the newest
    /// text, and skips text equal to the last requested question.
    /// </summary>
    private async Task ProcessQuestionTranslationQueueAsync()
    {
        try
        {
            while (!IsDisposed && _translationVisible && !string.IsNullOrWhiteSpace(_pendingTranslationQuestion))
            {
                await Task.Delay(180);
                if (IsDisposed || !_translationVisible) break;

                var question = _pendingTranslationQuestion;
                var immediate = _pendingTranslationImmediate;
                _pendingTranslationQuestion = null;
                _pendingTranslationImmediate = false;
                if (string.IsNullOrWhiteSpace(question) || question.Length < 3
                    || string.Equals(question, _lastTranslationRequestQuestion, StringComparison.Ordinal))
                    continue;

                // Requests are spaced 10000 ms apart for billable capture and 4500 ms otherwise.
                // Example: unbillable with the last request 3000 ms ago gives a 1500 ms wait. A
                // MinValue timestamp gives a large negative value, so there is no wait.
                var pace = _captureIsBillable ? 10000 : 4500;
                var paceDelay = (int)Math.Ceiling(pace - (DateTimeOffset.UtcNow - _lastTranslationRequestAt).TotalMilliseconds);
                if (paceDelay > 0 && !immediate)
                {
                    await Task.Delay(paceDelay);
                    if (IsDisposed || !_translationVisible) break;
                    // After the pacing wait, any newer pending question replaces this one so the
                    // request uses the latest text.
                    question = _pendingTranslationQuestion ?? question;
                    immediate = _pendingTranslationImmediate;
                    _pendingTranslationQuestion = null;
                    _pendingTranslationImmediate = false;
                    if (question.Length < 3 || string.Equals(question, _lastTranslationRequestQuestion, StringComparison.Ordinal))
                        continue;
                }

                // Captures the target language before the request so a language change during the
                // call can be detected and the result dropped.
                var targetLanguage = _translationLanguage;
                _lastTranslationRequestAt = DateTimeOffset.UtcNow;
                _lastTranslationRequestQuestion = question;
                if (_question.Text == question)
                    _translatedQuestion.Text = Ui("Перевожу вопрос…");

                // Partial text is shown while the displayed question is the same or has grown from
                // the requested one (case-insensitive prefix), which is typical of live
                // transcripts still arriving.
                var translated = await DesktopApiClient.TranslateQuestionStreamingAsync(question, targetLanguage, partial =>
                {
                    if (IsDisposed || !_translationVisible || targetLanguage != _translationLanguage) return;
                    var currentQuestion = _question.Text;
                    if (!string.Equals(currentQuestion, question, StringComparison.Ordinal)
                        && !currentQuestion.StartsWith(question, StringComparison.OrdinalIgnoreCase))
                        return;
                    _translatedQuestion.Text = partial;
                });
                // A hidden pane, disposed form or changed language discards the finished result
                // without caching it.
                if (IsDisposed || !_translationVisible || targetLanguage != _translationLanguage)
                    continue;

                // Caches the translation on the matching history entry, so SetQuestion and
                // RestoreSelectedQuestion can reuse it without a new request.
                var entry = _recentQuestions.FirstOrDefault(item => string.Equals(item.Question, question, StringComparison.Ordinal));
                if (entry is not null)
                {
                    entry.Translation = translated;
                    entry.TranslationLanguage = targetLanguage;
                }

                // The final text replaces the pane only when the shown question still matches
                // exactly, unlike partial updates, which also accept a longer question.
                if (string.Equals(_question.Text, question, StringComparison.Ordinal))
                    _translatedQuestion.Text = translated;
            }
        }
        catch (Exception exception)
        {
            // Any failure ends the loop for all remaining work and shows the error text in the
            // translation pane.
            if (!IsDisposed && _translationVisible)
                _translatedQuestion.Text = Ui("Не удалось перевести вопрос") + $" ({exception.Message})";
        }
        finally
        {
            // Clears the running flag before restarting, otherwise LoadQuestionTranslationAsync
            // would see a running worker and queue work that nothing drains.
            _translationWorkerRunning = false;
            if (!IsDisposed && _translationVisible
                && !string.IsNullOrWhiteSpace(_pendingTranslationQuestion))
            {
                _ = LoadQuestionTranslationAsync(_pendingTranslationQuestion, _pendingTranslationImmediate);
            }
        }
    }

    /// <summary>
    /// Unlimited accounts show the unlimited text. Otherwise the minutes are worded for the UI
    /// language, and any language other than en or uk falls back to Russian.
    /// </summary>
    private string FormatBalance(DesktopAccount account) => account.IsUnlimited
        ? Ui("∞ минут · безлимитный план")
        : _uiLanguage switch
        {
            "en" => $"{account.BalanceMinutes} minutes remaining",
            "uk" => $"Залишилося {account.BalanceMinutes} хвилин",
            _ => $"Осталось {account.BalanceMinutes} минут"
        };

    /// <summary>
    /// Limited balances are formatted from remaining seconds by FormatCaptureBalance.
    /// </summary>
    private string FormatBalance(DesktopBalance balance) => balance.IsUnlimited
        ? Ui("∞ минут · безлимитный план")
        : FormatCaptureBalance(balance.RemainingSeconds);

    /// <summary>
    /// The N2 format follows the current culture's separators. The dollar sign is literal text, not
    /// a currency format.
    /// </summary>
    private string FormatWalletBalance(decimal amount) => _uiLanguage switch
    {
        "en" => $"Wallet balance: ${amount:N2}",
        "uk" => $"Баланс гаманця: ${amount:N2}",
        _ => $"Баланс кошелька: ${amount:N2}"
    };

    private string FormatKnowledgeCount(int count) => _uiLanguage switch
    {
        "en" => $"{count} answers",
        "uk" => $"{count} підказок",
        _ => $"{count} подсказок"
    };

    /// <summary>
    /// Builds the settings dialog from the current fields. Values are written back only after Save
    /// returns OK; closing any other way leaves them as they were.
    /// </summary>
    private void ShowSettings()
    {
        using var dialog = CreateModalDialog("Настройки", 470, 630);
        var label = new Label
        {
            Text = $"Прозрачность: {(int)(Opacity * 100)}%",
            Location = new Point(24, 58),
            AutoSize = true,
            ForeColor = Color.White
        };
        // The track bar runs from 45 to 100 percent and is seeded from the form's current opacity.
        var opacity = new TrackBar
        {
            Minimum = 45,
            Maximum = 100,
            Value = (int)(Opacity * 100),
            TickFrequency = 5,
            Location = new Point(20, 78),
            Width = 426,
            BackColor = Color.FromArgb(13, 18, 30)
        };

        // Opacity is applied to the form while the slider moves, before Save is pressed; the
        // post-OK block does not set it.
        opacity.Scroll += (_, _) =>
        {
            Opacity = opacity.Value / 100.0;
            label.Text = $"Прозрачность: {opacity.Value}%";
        };
        var minimizeToTray = new CheckBox
        {
            Text = "При сворачивании отправлять окно в трей",
            Checked = _minimizeToTray,
            Location = new Point(24, 127),
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 228, 240)
        };
        var hideFromCapture = new CheckBox
        {
            Text = "Исключать окно из системного захвата экрана",
            Checked = _hideFromCapture,
            Location = new Point(24, 155),
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 228, 240)
        };
        var alwaysOnTop = new CheckBox
        {
            Text = "Поверх всех окон",
            Checked = _alwaysOnTop,
            Location = new Point(24, 183),
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 228, 240)
        };
        var startWithWindows = new CheckBox
        {
            Text = "Запускать вместе с Windows",
            Checked = StartupEnabled(),
            Location = new Point(24, 211),
            AutoSize = true,
            ForeColor = Color.FromArgb(220, 228, 240)
        };

        var interfaceLanguageLabel = SettingsLabel("Язык интерфейса", 242);
        var interfaceLanguage = LanguagePicker(_uiLanguage, 266);
        var answerLanguageLabel = SettingsLabel("Язык подсказок", 305);
        var answerLanguage = LanguagePicker(_outputLanguage, 329);
        var translationLanguageLabel = SettingsLabel("Язык перевода вопроса", 368);
        var translationLanguage = LanguagePicker(_translationLanguage, 392);
        var recognitionLanguageLabel = SettingsLabel("Язык распознавания", 431);
        var recognitionLanguage = RecognitionLanguagePicker(_recognitionLanguage, 455);
        var shortcutLabel = SettingsLabel("Горячая клавиша сворачивания в трей", 484);
        // Combo indexes 0–5 match the modifier masks 6, 3, 5, 7, 2 and 1. Any other stored mask
        // selects index 0, Ctrl + Shift.
        var modifier = new ComboBox
        {
            Location = new Point(24, 508),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(16, 23, 36),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        modifier.Items.AddRange(["Ctrl + Shift", "Ctrl + Alt", "Alt + Shift", "Ctrl + Shift + Alt", "Ctrl", "Alt"]);
        // Hotkey modifier flags: Alt = 1, Ctrl = 2, Shift = 4.
        modifier.SelectedIndex = _hideHotkeyModifiers switch
        {
            3u => 1,
            5u => 2,
            7u => 3,
            2u => 4,
            1u => 5,
            _ => 0
        };
        var key = new ComboBox
        {
            Location = new Point(238, 508),
            Width = 80,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(16, 23, 36),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        // Offers letters A–Z only. A stored key that is not a letter leaves nothing selected,
        // which falls back to H on save.
        key.Items.AddRange(Enumerable.Range('A', 'Z' - 'A' + 1).Select(value => ((char)value).ToString()).ToArray());
        key.SelectedItem = _hideHotkeyKey.ToString();

        var save = CreateDialogButton("Сохранить", new Point(322, 554), new Size(124, 38));
        save.DialogResult = DialogResult.OK;
        dialog.Controls.AddRange([
            label,
            opacity,
            minimizeToTray,
            hideFromCapture,
            alwaysOnTop,
            startWithWindows,
            interfaceLanguageLabel,
            interfaceLanguage,
            answerLanguageLabel,
            answerLanguage,
            translationLanguageLabel,
            translationLanguage,
            recognitionLanguageLabel,
            recognitionLanguage,
            shortcutLabel,
            modifier,
            key,
            save
        ]);
        dialog.AcceptButton = save;
        ApplyUiLanguage(dialog);
        // Dismissing through the header button or Escape returns Cancel and skips all the
        // assignments below.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _minimizeToTray = minimizeToTray.Checked;
        var captureProtectionChanged = _hideFromCapture != hideFromCapture.Checked;
        _hideFromCapture = hideFromCapture.Checked;
        _alwaysOnTop = alwaysOnTop.Checked;
        TopMost = _alwaysOnTop;
        SetStartup(startWithWindows.Checked);
        // Window display affinity is changed only when the option changed and a native handle
        // exists, and the status line is updated from the returned result.
        if (captureProtectionChanged && IsHandleCreated)
        {
            // 0 = WDA_NONE
            _captureProtectionEnabled = SetWindowDisplayAffinity(Handle, _hideFromCapture ? WdaExcludeFromCapture : 0u);
            _protectionStatus.Text = _hideFromCapture
                ? _captureProtectionEnabled
                    ? Ui("◉  Окно исключено из системного захвата")
                    : Ui("◉  Системная защита захвата недоступна")
                : Ui("◉  Исключение из захвата отключено в настройках");
        }
        _uiLanguage = LanguageFromIndex(interfaceLanguage.SelectedIndex);
        var previousOutputLanguage = _outputLanguage;
        _outputLanguage = LanguageFromIndex(answerLanguage.SelectedIndex);
        var previousTranslationLanguage = _translationLanguage;
        _translationLanguage = LanguageFromIndex(translationLanguage.SelectedIndex);
        _recognitionLanguage = RecognitionLanguageFromIndex(recognitionLanguage.SelectedIndex);
        // The hotkey is unregistered before the new modifiers and key are set and registered again
        // under the same id; the registration result is discarded.
        UnregisterHotKey(Handle, HotKeyId);
        _hideHotkeyModifiers = modifier.SelectedIndex switch
        {
            1 => 3u,
            2 => 5u,
            3 => 7u,
            4 => 2u,
            5 => 1u,
            _ => 6u
        };
        // Keys.H is used whenever the selected item does not parse as a Keys name.
        _hideHotkeyKey = Enum.TryParse<Keys>(key.SelectedItem?.ToString(), out var parsedKey) ? parsedKey : Keys.H;
        // The label uses the combo text, for example "Ctrl + Shift + H", and FormatHideShortcut
        // shows it.
        _hideHotkeyLabel = $"{modifier.SelectedItem} + {_hideHotkeyKey}";
        _ = RegisterHotKey(Handle, HotKeyId, _hideHotkeyModifiers, (uint)_hideHotkeyKey);
        if (_mainRoot is not null)
            ApplyUiLanguage(_mainRoot);
        UpdateTechnicalModeButton();
        // On a change of translation language, the current question's cached translation is
        // cleared, the pacing timestamp is reset to MinValue and the last requested question is
        // forgotten, so the worker asks again for the same text without a pacing wait.
        if (previousTranslationLanguage != _translationLanguage && _translationVisible && _question.Text.Length >= 3)
        {
            var recent = _recentQuestions.FirstOrDefault(item => string.Equals(item.Question, _question.Text, StringComparison.Ordinal));
            if (recent is not null)
            {
                recent.Translation = string.Empty;
                recent.TranslationLanguage = string.Empty;
            }
            _translatedQuestion.Clear();
            _lastTranslationRequestAt = DateTimeOffset.MinValue;
            _lastTranslationRequestQuestion = string.Empty;
            _ = LoadQuestionTranslationAsync(_question.Text);
        }
        // A different hint language makes RegenerateHintForCurrentQuestion run for the shown
        // question.
        if (previousOutputLanguage != _outputLanguage)
            RegenerateHintForCurrentQuestion();
        RefreshQuestionHistoryPicker(null);
        _shortcutLabel.Text = FormatHideShortcut();
        SaveSettings();
    }

    private Label SettingsLabel(string text, int y) => new()
    {
        Text = Ui(text),
        Location = new Point(24, y),
        AutoSize = true,
        ForeColor = Color.FromArgb(202, 213, 230)
    };

    /// <summary>
    /// Index order is Russian, Ukrainian, English; any code other than uk or en selects Russian.
    /// LanguageFromIndex reverses this mapping.
    /// </summary>
    private ComboBox LanguagePicker(string selected, int y)
    {
        var picker = new ComboBox
        {
            Location = new Point(24, y),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(16, 23, 36),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        picker.Items.AddRange(["Русский", "Українська", "English"]);
        picker.SelectedIndex = selected == "uk" ? 1 : selected == "en" ? 2 : 0;
        return picker;
    }

    /// <summary>
    /// This list has its own order, with auto-detection first and then en, ru, uk, and
    /// RecognitionLanguageFromIndex must follow the same order. Only the auto label is passed
    /// through Ui.
    /// </summary>
    private ComboBox RecognitionLanguagePicker(string selected, int y)
    {
        var picker = new ComboBox
        {
            Location = new Point(24, y),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(16, 23, 36),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        picker.Items.AddRange([Ui("Автоопределение"), "English", "Русский", "Українська"]);
        picker.SelectedIndex = selected switch
        {
            "en" => 1,
            "ru" => 2,
            "uk" => 3,
            _ => 0
        };
        return picker;
    }

    /// <summary>
    /// Index -1 (no selection) and any other unknown index give "ru".
    /// </summary>
    private static string LanguageFromIndex(int index) => index switch
    {
        2 => "en",
        1 => "uk",
        _ => "ru"
    };

    /// <summary>
    /// Any index outside 1–3 gives "auto".
    /// </summary>
    private static string RecognitionLanguageFromIndex(int index) => index switch
    {
        1 => "en",
        2 => "ru",
        3 => "uk",
        _ => "auto"
    };

    private string FormatHideShortcut() => _uiLanguage switch
    {
        "en" => $"{_hideHotkeyLabel} · hide",
        "uk" => $"{_hideHotkeyLabel} · сховати",
        _ => $"{_hideHotkeyLabel} · скрыть"
    };

    /// <summary>
    /// Creates a borderless, topmost dialog with a custom title bar that can be dragged and a ×
    /// button that closes with Cancel. The caller must dispose it and may add controls after this
    /// returns.
    /// </summary>
    private Form CreateModalDialog(string title, int width, int height)
    {
        var dialog = new Form
        {
            Text = title,
            Size = new Size(width, height),
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.FromArgb(13, 18, 30),
            ForeColor = Color.FromArgb(230, 237, 248),
            Font = new Font("Segoe UI", 9.5f),
            TopMost = true,
            ShowInTaskbar = true,
            KeyPreview = true
        };
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(20, 29, 45) };
        var titleLabel = new Label
        {
            Text = title,
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 11f),
            Location = new Point(20, 13)
        };
        var close = CreateHeaderButton("×", 32);
        // The close button is placed from the requested width, 48 pixels in from the right edge.
        close.Location = new Point(width - 48, 7);
        close.Click += (_, _) =>
        {
            dialog.DialogResult = DialogResult.Cancel;
            dialog.Close();
        };
        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(close);
        titleBar.MouseDown += DragDialog;
        titleLabel.MouseDown += DragDialog;
        dialog.Controls.Add(titleBar);
        // This call covers only the title bar; callers run ApplyUiLanguage again after adding
        // their own controls.
        ApplyUiLanguage(dialog);
        // Activating on Shown gives the new dialog focus and puts it in front.
        dialog.Shown += (_, _) =>
        {
            dialog.Activate();
            dialog.BringToFront();
        };
        return dialog;
    }
}
