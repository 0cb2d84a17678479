/*
 * Jobs 3, 4 and 5: pairing, the account view, the knowledge panel, and the client's error rules,
 * against the test's own web service.
 */
using DraneLia.Desktop;

namespace DraneLia.Tests;

public sealed class AccountTests : TestBase
{
    /// <summary>
    /// Two interviews: "a" is active with two knowledge items and "b" is inactive with one. The
    /// account has 12 minutes and a wallet of 3.5, which later asserts read back as 12, 3.5m and "1
    /// подсказок · Beta · Lead".
    /// </summary>
    private const string Account = "{\"email\":\"me@example.com\",\"balance_minutes\":12,\"is_unlimited\":false,\"wallet_balance\":3.5,\"interviews\":["
        + "{\"id\":\"a\",\"company_name\":\"Acme\",\"position_title\":\"Dev\",\"is_active\":true,\"knowledge_count\":2},"
        + "{\"id\":\"b\",\"company_name\":\"Beta\",\"position_title\":\"Lead\",\"is_active\":false,\"knowledge_count\":1}]}";

    private static string Knowledge(string id, string title) =>
        $"{{\"interview\":{{\"id\":\"x\",\"knowledge_items\":[{{\"id\":\"{id}\",\"title\":\"{title}\",\"full_answer\":\"answer {id}\",\"keywords\":[\"k\",null]}}]}}}}";

    [Fact]
    public void PairingKeepsTheKeyEncryptedAndAShortCodeSendsNothing()
    {
        // Pairing answers with the key "key-77". The interviews route is set as well because the
        // account dialog opens once pairing succeeds.
        Service.Json("/api/extension/token", 200, "{\"token\":\"key-77\"}");
        Service.Json("/api/extension/interviews", 200, Account);
        WithOverlay(async form =>
        {
            var button = Get<Button>(form, "_accountButton");
            // Fills the dialog's only TextBox and clicks its only OK button. Single throws if the
            // dialog has more than one of either.
            void Enter(Form dialog, string code)
            {
                All(dialog).OfType<TextBox>().Single().Text = code;
                All(dialog).OfType<Button>().Single(candidate => candidate.DialogResult == DialogResult.OK).PerformClick();
            }
            // A five-character code. The assert below expects no request at all, so the client
            // rejects it before calling the service.
            var shortCode = OnDialog("Подключение аккаунта", dialog => Enter(dialog, "K7P2Q"));
            await CallAsync(form, "ConnectAccountAsync", button);
            await shortCode;
            Assert.Empty(Service.Requests);

            var code = OnDialog("Подключение аккаунта", dialog => Enter(dialog, " K7P2QX "));
            // Both dialog handlers are registered before the call. The account dialog that follows
            // pairing is closed so that ConnectAccountAsync can finish.
            var account = OnDialog("Аккаунт", dialog => dialog.Close());
            await CallAsync(form, "ConnectAccountAsync", button);
            await Task.WhenAll(code, account);
            Assert.Contains("\"code\":\"K7P2QX\"", Service.Bodies("/api/extension/token").Single());
            Assert.Equal("key-77", DesktopApiClient.ReadToken());
            // ReadToken still returns the key, yet the raw bytes of device.token must not contain
            // it as UTF-8 text.
            Assert.DoesNotContain("key-77", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(DataFolder, "device.token"))));
            Assert.Equal(Call(form, "Ui", "Аккаунт"), button.Text);
        });
    }

    [Fact]
    public async Task ServiceErrorsBecomeTheRightExceptionsAndTexts()
    {
        // A 400 with an error body becomes an InvalidOperationException that carries the service's
        // text unchanged.
        Service.Json("/api/extension/token", 400, "{\"error\":\"Код неверный или уже использован.\"}");
        var pairing = await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopApiClient.PairAsync("ZZZZZZ"));
        Assert.Equal("Код неверный или уже использован.", pairing.Message);

        await PairAsync();
        // After pairing, a 401 maps to DesktopAuthenticationException. A 402 maps to
        // InsufficientMinutesException for both session tracking and speech config, even with an
        // empty "{}" body.
        Service.Json("/api/extension/interviews", 401, "{\"error\":\"revoked\"}");
        await Assert.ThrowsAsync<DesktopAuthenticationException>(DesktopApiClient.GetAccountAsync);
        Service.Json("/api/session/track", 402, "{\"error\":\"no minutes\"}");
        await Assert.ThrowsAsync<InsufficientMinutesException>(() => DesktopApiClient.TrackSessionAsync("start", "s"));
        Service.Json("/api/desktop/speech-config", 402, "{}");
        await Assert.ThrowsAsync<InsufficientMinutesException>(() => DesktopApiClient.GetSpeechConfigAsync("en"));

        // Status, body and expected message for the balance call. A JSON error field is shown as
        // is. A 503 with an HTML body gives the service-unavailable text. A 500 with an HTML body
        // gives a generic text that names status 500.
        foreach (var (status, body, text) in new[]
        {
            (500, "{\"error\":\"база недоступна\"}", "база недоступна"),
            (503, "<html>down</html>", "Сервис аккаунта временно недоступен. Проверьте обновление сайта и попробуйте ещё раз."),
            (500, "<html>oops</html>", "Не удалось загрузить аккаунт (ошибка сервера 500). Проверьте подключение к интернету.")
        })
        {
            Service.Json("/api/extension/balance", status, body);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(DesktopApiClient.GetBalanceAsync);
            Assert.Equal(text, error.Message);
        }
        // A 401 from translation is expected as a plain InvalidOperationException with the
        // session-expired text, not as DesktopAuthenticationException.
        Service.Route("/api/hints/translate", (context, _) => FakeService.WriteAsync(context, 401, "{\"error\":\"x\"}", "application/json"));
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopApiClient.TranslateQuestionStreamingAsync("text", "en", _ => { }));
        Assert.Equal("Сеанс приложения истёк. Отключите аккаунт и подключите его снова по новому коду.", expired.Message);

        // With the token cleared, the balance call fails with InvalidOperationException even
        // though its route is still registered.
        DesktopApiClient.ClearToken();
        await Assert.ThrowsAsync<InvalidOperationException>(DesktopApiClient.GetBalanceAsync);
    }

    [Fact]
    public async Task AccountAndKnowledgeAreReadFromTheServiceShapes()
    {
        await PairAsync();
        Service.Json("/api/extension/interviews", 200, Account);
        var account = await DesktopApiClient.GetAccountAsync();
        // Snake-case fields map onto the account record. The second interview compares by record
        // equality with DesktopInterview.
        Assert.Equal(("me@example.com", 12, false, 3.5m), (account.Email, account.BalanceMinutes, account.IsUnlimited, account.WalletBalance));
        Assert.Equal(new DesktopInterview("b", "Beta", "Lead", false, 1), account.Interviews[1]);

        Service.Json("/api/extension/sync", 200, Knowledge("k1", "Why us?"));
        var item = Assert.Single(await DesktopApiClient.GetKnowledgeAsync());
        Assert.Equal(("k1", "Why us?", "answer k1"), (item.Id, item.Title, item.Answer));
        Assert.Equal(["k", ""], item.Keywords);

        // A sync with a null interview raises an exception that tells the user to activate an
        // interview first.
        Service.Json("/api/extension/sync", 200, "{\"interview\":null}");
        var none = await Assert.ThrowsAsync<InvalidOperationException>(DesktopApiClient.GetKnowledgeAsync);
        Assert.Equal("Сначала активируйте собеседование в меню «Аккаунт».", none.Message);
    }

    [Fact]
    public void AccountViewActivatesAnInterviewReloadsKnowledgeAndDisconnects()
    {
        // Holds the active interview id between requests. A POST whose body contains "b" switches
        // it. GET always returns Account, and sync titles its single item "Title " plus the
        // current id, so the cache reads "Title b" only after activation.
        var active = "a";
        Service.Route("/api/extension/interviews", (context, body) =>
        {
            if (context.Request.HttpMethod == "POST") active = body.Contains("\"b\"") ? "b" : active;
            return FakeService.WriteAsync(context, 200, context.Request.HttpMethod == "POST" ? "{}" : Account, "application/json");
        });
        Service.Route("/api/extension/sync", (context, _) => FakeService.WriteAsync(context, 200, Knowledge(active, "Title " + active), "application/json"));
        WithOverlay(async form =>
        {
            await PairAsync();
            Set(form, "_uiLanguage", "ru");
            string[] listed = [];
            // First account dialog: it records every label, checks that the balance label reads 12
            // minutes, and activates the first listed interview that has an activation button.
            var first = OnDialog("Аккаунт", dialog =>
            {
                listed = All(dialog).OfType<Label>().Select(label => label.Text).ToArray();
                Assert.Equal("Осталось 12 минут", Get<Label>(form, "_accountBalanceLabel").Text);
                All(dialog).OfType<Button>().Single(button => button.Text == "Активировать").PerformClick();
            });
            var knowledge = "";
            // Both dialogs share the title "Аккаунт". The second handler is therefore registered
            // only after the first completes, on the UI synchronization context, so it catches the
            // reopened dialog rather than the first one.
            var second = first.ContinueWith(_ => OnDialog("Аккаунт", dialog =>
            {
                knowledge = Assert.Single(Get<List<DesktopKnowledgeItem>>(form, "_knowledgeCache")).Title;
                All(dialog).OfType<Button>().Single(button => button.Text == "Отключить аккаунт").PerformClick();
            }),
                TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
            await CallAsync(form, "ShowAccountAsync");
            await second;
            Assert.Contains("me@example.com", listed);
            Assert.Contains("1 подсказок · Beta · Lead", listed);
            Assert.Equal("Title b", knowledge);
            // Disconnecting clears the stored token, resets the account button to "Войти" and
            // hides the header summary.
            Assert.Null(DesktopApiClient.ReadToken());
            Assert.Equal("Войти", Get<Button>(form, "_accountButton").Text);
            Assert.False(Get<Label>(form, "_headerAccountSummary").Visible);
        });
    }

    [Fact]
    public void ExpiredKeyLeadsBackToPairing()
    {
        // Interviews always answer 401. After pairing, connecting shows a notice dialog and then
        // the pairing dialog again. Closing both leaves no token and the button set to the login
        // text.
        Service.Json("/api/extension/interviews", 401, "{\"error\":\"unknown key\"}");
        WithOverlay(async form =>
        {
            await PairAsync();
            var notice = OnDialog("Нужно подключить аккаунт", dialog => dialog.Close());
            var pairing = OnDialog("Подключение аккаунта", dialog => dialog.Close());
            await CallAsync(form, "ConnectAccountAsync", Get<Button>(form, "_accountButton"));
            await Task.WhenAll(notice, pairing);
            Assert.Null(DesktopApiClient.ReadToken());
            Assert.Equal(Call(form, "Ui", "Войти"), Get<Button>(form, "_accountButton").Text);
        });
    }

    [Fact]
    public void KnowledgePanelListsTheAnswersOrTheReasonThereAreNone()
    {
        Service.Json("/api/extension/sync", 200, Knowledge("k1", "Why us?"));
        Service.Json("/api/extension/balance", 200, "{\"balanceMinutes\":3,\"remainingSeconds\":180,\"email\":\"me@example.com\"}");
        WithOverlay(async form =>
        {
            await PairAsync();
            Set(form, "_uiLanguage", "ru");
            var button = Get<Button>(form, "_knowledgeButton");
            var panel = Get<Panel>(form, "_knowledgePanel");
            var list = Get<FlowLayoutPanel>(form, "_knowledgeList");
            // The first toggle shows the panel with one entry, the title and answer joined by a
            // newline. The question box's container must sit right of the panel. The second toggle
            // hides it.
            await CallAsync(form, "ToggleKnowledgeAsync", button);
            Assert.True(panel.Visible);
            Assert.Equal("Why us?" + Environment.NewLine + "answer k1", Assert.Single(list.Controls.Cast<Control>()).Text);
            Assert.True(Get<RichTextBox>(form, "_question").Parent!.Left > panel.Right);
            await CallAsync(form, "ToggleKnowledgeAsync", button);
            Assert.False(panel.Visible);

            // With no active interview, the reopened panel shows the activation hint as its only
            // control.
            Service.Json("/api/extension/sync", 200, "{\"interview\":null}");
            await CallAsync(form, "ToggleKnowledgeAsync", button);
            Assert.Equal("Сначала активируйте собеседование в меню «Аккаунт».", Assert.Single(list.Controls.Cast<Control>()).Text);

            await CallAsync(form, "SyncCaptureBalanceAsync");
            Assert.Equal("Осталось: 03:00  ·  me@example.com", Get<Label>(form, "_headerAccountSummary").Text);
        });
    }
}
