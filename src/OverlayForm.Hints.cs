/*
 * The account view, the knowledge base panel, hints and the question history. The account dialog
 * lists the service's interviews and activates one; the knowledge panel lists the active
 * interview's answers, which also feed hint matching. A hint is the matching knowledge answer, or
 * else the service's hint streamed into the answer pane; a result for an older question is dropped.
 */
namespace DraneLia.Desktop;

internal sealed partial class OverlayForm
{
    /// <summary>
    /// Opens the account dialog: e-mail, balance, wallet and the interviews. Activating one
    /// reloads the knowledge and reopens the dialog; disconnecting forgets the key.
    /// </summary>
    private async Task ShowAccountAsync()
    {
        DesktopAccount account;
        try
        {
            account = await DesktopApiClient.GetAccountAsync();
        }
        catch (DesktopAuthenticationException exception)
        {
            await ShowAuthenticationRequiredAsync(exception.Message);
            return;
        }
        catch (Exception exception)
        {
            ShowNoticeDialog("Не удалось загрузить аккаунт", exception.Message);
            return;
        }
        _accountEmail = account.Email;
        UpdateHeaderAccountSummary(FormatBalance(account));
        _balanceSyncTimer.Start();

        using var dialog = CreateModalDialog("Аккаунт", 470, 250 + account.Interviews.Count * 44);
        _accountBalanceLabel = new Label { Text = FormatBalance(account), Location = new Point(24, 86), AutoSize = true, ForeColor = Color.FromArgb(55, 215, 196) };
        _accountWalletLabel = new Label { Text = FormatWalletBalance(account.WalletBalance), Location = new Point(24, 108), AutoSize = true, ForeColor = Color.FromArgb(202, 213, 230) };
        dialog.Controls.AddRange([
            new Label { Text = account.Email, Location = new Point(24, 60), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f) },
            _accountBalanceLabel,
            _accountWalletLabel,
            new Label { Text = "Собеседования", Location = new Point(24, 140), AutoSize = true, ForeColor = Color.FromArgb(88, 218, 226) }
        ]);
        string? activateId = null;
        var top = 166;
        foreach (var interview in account.Interviews)
        {
            dialog.Controls.Add(new Label
            {
                Text = $"{FormatKnowledgeCount(interview.KnowledgeCount)} · {interview.Company} · {interview.Position}",
                Location = new Point(24, top + 8),
                Size = new Size(290, 20),
                AutoEllipsis = true,
                ForeColor = interview.Active ? Color.White : Color.FromArgb(164, 178, 201)
            });
            var activate = CreateDialogButton(interview.Active ? "Активно" : "Активировать", new Point(322, top), new Size(124, 34));
            activate.Enabled = !interview.Active;
            activate.Click += (_, _) => { activateId = interview.Id; dialog.DialogResult = DialogResult.Retry; };
            dialog.Controls.Add(activate);
            top += 44;
        }
        var disconnect = CreateDialogButton("Отключить аккаунт", new Point(24, top + 14), new Size(180, 38));
        disconnect.DialogResult = DialogResult.Abort;
        dialog.Controls.Add(disconnect);
        ApplyUiLanguage(dialog);
        var result = dialog.ShowDialog(this);
        _accountBalanceLabel = null;
        _accountWalletLabel = null;

        if (result == DialogResult.Abort)
        {
            DesktopApiClient.ClearToken();
            _balanceSyncTimer.Stop();
            _accountEmail = string.Empty;
            _knowledgeCache = new List<DesktopKnowledgeItem>();
            _accountButton.Text = Ui("Войти");
            _callStatus.Text = Ui("Готово к звонку · приложение");
            UpdateHeaderAccountSummary(string.Empty);
            return;
        }
        if (result != DialogResult.Retry || activateId is null) return;
        try
        {
            await DesktopApiClient.ActivateInterviewAsync(activateId);
            await LoadKnowledgeCacheAsync();
            if (_knowledgePanel.Visible) ShowKnowledgeItems(_knowledgeCache);
        }
        catch (Exception exception)
        {
            ShowNoticeDialog("Не удалось загрузить аккаунт", exception.Message);
        }
        await ShowAccountAsync();
    }

    /// <summary>
    /// The key was refused: it is forgotten, the reason is shown and the pairing dialog opens.
    /// </summary>
    private async Task ShowAuthenticationRequiredAsync(string message)
    {
        DesktopApiClient.ClearToken();
        _balanceSyncTimer.Stop();
        _accountEmail = string.Empty;
        _accountButton.Text = Ui("Войти");
        _callStatus.Text = Ui("Готово к звонку · приложение");
        UpdateHeaderAccountSummary(string.Empty);
        ShowNoticeDialog("Нужно подключить аккаунт", message);
        await ConnectAccountAsync(_accountButton);
    }

    private void ShowInsufficientMinutesDialog() => ShowNoticeDialog(
        "Минуты закончились",
        "На балансе не осталось минут. Пополните баланс в кабинете на сайте и начните распознавание снова.");

    /// <summary>
    /// Shows or hides the knowledge panel. Opening it loads the active interview's answers; the
    /// service's message is listed instead when it has none to give.
    /// </summary>
    private async Task ToggleKnowledgeAsync(Button button)
    {
        if (_knowledgePanel.Visible)
        {
            _knowledgePanel.Visible = false;
            _layoutSections?.Invoke();
            return;
        }
        button.Enabled = false;
        try
        {
            _knowledgeCache = await DesktopApiClient.GetKnowledgeAsync();
            ShowKnowledgeItems(_knowledgeCache);
        }
        catch (DesktopAuthenticationException exception)
        {
            await ShowAuthenticationRequiredAsync(exception.Message);
            return;
        }
        catch (Exception exception)
        {
            _knowledgeHeading.Text = Ui("База ответов");
            _knowledgeList.Controls.Clear();
            _knowledgeList.Controls.Add(CreateKnowledgeEntry(exception.Message));
        }
        finally
        {
            button.Enabled = true;
        }
        _knowledgePanel.Visible = true;
        _layoutSections?.Invoke();
    }

    private void ShowKnowledgeItems(List<DesktopKnowledgeItem> items)
    {
        _knowledgeHeading.Text = $"{Ui("База ответов")} · {FormatKnowledgeCount(items.Count)}";
        _knowledgeList.Controls.Clear();
        foreach (var item in items)
            _knowledgeList.Controls.Add(CreateKnowledgeEntry(item.Title + Environment.NewLine + item.Answer));
    }

    private Label CreateKnowledgeEntry(string text) => new()
    {
        Text = text,
        AutoSize = false,
        AutoEllipsis = true,
        Size = new Size(Math.Max(150, _knowledgeList.ClientSize.Width - 20), 66),
        Margin = new Padding(0, 0, 0, 6),
        ForeColor = Color.FromArgb(202, 213, 230),
        BackColor = Color.FromArgb(22, 32, 48)
    };

    /// <summary>
    /// Fills the knowledge cache quietly when an account is connected; a failure keeps the old one.
    /// </summary>
    private async Task LoadKnowledgeCacheAsync()
    {
        if (string.IsNullOrWhiteSpace(DesktopApiClient.ReadToken())) return;
        try
        {
            _knowledgeCache = await DesktopApiClient.GetKnowledgeAsync();
        }
        catch
        {
            // Hint matching goes on with what it had.
        }
    }

    /// <summary>
    /// Shows the question and a hint for it: the matching knowledge answer when allowed, otherwise the
    /// service's hint in the hint language and technical mode, streamed into the answer pane. The
    /// hint is kept on the history entry. A newer request makes this one's result stale.
    /// </summary>
    private async Task GenerateStandaloneHintAsync(string question, RecentQuestion? entry, bool useKnowledge = true, bool detailed = false)
    {
        var generation = Interlocked.Increment(ref _standaloneHintGeneration);
        SetQuestion(question);
        if (useKnowledge && FindBestKnowledgeAnswer(question) is { } match)
        {
            _answer.Text = match.Answer;
            if (entry is not null) entry.Answer = match.Answer;
            _callStatus.Text = Ui("Ответ из базы") + ": " + match.Title;
            return;
        }
        _callStatus.Text = Ui(detailed ? "Раскрываю подсказку…" : "Готовлю подсказку…");
        try
        {
            var hint = await DesktopApiClient.GenerateHintStreamingAsync(question, _outputLanguage, _technicalMode, detailed, partial =>
            {
                if (!IsDisposed && generation == _standaloneHintGeneration) _answer.Text = partial;
            });
            if (IsDisposed || generation != _standaloneHintGeneration) return;
            _answer.Text = hint;
            if (entry is not null) entry.Answer = hint;
            _callStatus.Text = Ui("Подсказка готова");
        }
        catch (Exception exception)
        {
            if (!IsDisposed && generation == _standaloneHintGeneration)
                _callStatus.Text = Ui("Не удалось получить подсказку") + ": " + exception.Message;
        }
    }

    /// <summary>
    /// ↗: asks the service for a fuller hint for the current question.
    /// </summary>
    private Task ExpandStandaloneHintAsync() => string.IsNullOrWhiteSpace(_standaloneTranscript)
        ? Task.CompletedTask
        : GenerateStandaloneHintAsync(_standaloneTranscript, _standaloneCurrentHistoryEntry, useKnowledge: false, detailed: true);

    private void RegenerateHintForCurrentQuestion()
    {
        if (!string.IsNullOrWhiteSpace(_standaloneTranscript))
            _ = GenerateStandaloneHintAsync(_standaloneTranscript, _standaloneCurrentHistoryEntry);
    }

    /// <summary>
    /// Saves the question in the history: an entry passed in is updated in place, otherwise a new
    /// one is added; the oldest entries go past the limit.
    /// </summary>
    private RecentQuestion RememberQuestion(string question, RecentQuestion? entry)
    {
        if (entry is null)
        {
            entry = new RecentQuestion(question, string.Empty, DateTime.Now);
            _recentQuestions.Add(entry);
            if (_recentQuestions.Count > MaxRecentQuestions) _recentQuestions.RemoveAt(0);
        }
        else
        {
            entry.Question = question;
            entry.UpdatedAt = DateTime.Now;
        }
        RefreshQuestionHistoryPicker(entry);
        return entry;
    }

    /// <summary>
    /// ◷: a menu of the saved phrases, newest first, the shown one ticked; choosing one brings
    /// back its question, hint and translation.
    /// </summary>
    private void ShowQuestionHistory()
    {
        var menu = CreateQuestionHistoryMenu();
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(_questionHistoryButton, new Point(0, _questionHistoryButton.Height));
    }

    private ContextMenuStrip CreateQuestionHistoryMenu()
    {
        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new HistoryMenuColors()),
            ForeColor = Color.FromArgb(230, 237, 248),
            ShowImageMargin = false,
            Font = new Font("Segoe UI", 9f)
        };
        foreach (var entry in _recentQuestions.OrderByDescending(item => item.UpdatedAt))
        {
            var item = menu.Items.Add((entry.Question == _question.Text ? "✓  " : "    ") + entry.ToMenuText());
            item.Click += (_, _) =>
            {
                RestoreSelectedQuestion(entry);
                RefreshQuestionHistoryPicker(entry);
            };
        }
        if (menu.Items.Count == 0) menu.Items.Add(Ui("Пока нет сохранённых фраз")).Enabled = false;
        return menu;
    }

    /// <summary>
    /// Keeps the ◷ button in step with the history: enabled once there is a phrase, and named
    /// after the selected one.
    /// </summary>
    private void RefreshQuestionHistoryPicker(RecentQuestion? selected)
    {
        _questionHistoryButton.Enabled = _recentQuestions.Count > 0;
        _questionHistoryButton.AccessibleName = selected is null
            ? Ui("История фраз")
            : Ui("История фраз") + ": " + selected.ToMenuText();
    }
}
