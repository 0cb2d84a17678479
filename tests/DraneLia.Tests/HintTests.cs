/*
 * Jobs 8, 9 and 10: hints from the knowledge base or the service, the question's translation, and
 * the question history, through the overlay's own entry points and buttons.
 */
using System.Text.Json;
using DraneLia.Desktop;

namespace DraneLia.Tests;

public sealed class HintTests : TestBase
{
    /// <summary>
    /// gap fills SpeechGapMs; the tests give 5000 or 9000 ms to make the next phrase count as a
    /// separate question.
    /// </summary>
    private static OverlayPayload Transcript(string text, long? gap = null) => new() { Type = "SYSTEM_AUDIO_TRANSCRIPT", Text = text, SpeechGapMs = gap };

    /// <summary>
    /// The list keeps questions in arrival order, so index 0 is the earliest.
    /// </summary>
    private static System.Collections.IList History(OverlayForm form) => Get<System.Collections.IList>(form, "_recentQuestions");

    /// <summary>
    /// History entries are read by property name through reflection.
    /// </summary>
    private static string? Prop(object? entry, string name) => (string?)entry!.GetType().GetProperty(name)!.GetValue(entry);

    /// <summary>
    /// Knowledge item whose question is "Tell me about yourself"; its answer text is what a match
    /// should show.
    /// </summary>
    private static readonly DesktopKnowledgeItem Prepared = new("k1", "Tell me about yourself", "I build payment APIs.", new List<string>());

    [Fact]
    public void KnowledgeMatchAnswersWithoutAskingTheService()
    {
        WithOverlay(form =>
        {
            // Filling the cache directly means no knowledge fetch is needed, and the test never
            // pairs.
            Set(form, "_knowledgeCache", new List<DesktopKnowledgeItem> { Prepared });
            // The transcript wraps the stored question in other words, yet the answer is shown and
            // recorded without waiting and without any request to the hint service.
            form.Accept(Transcript("Could you tell me about yourself?"));
            Assert.Equal("I build payment APIs.", Get<RichTextBox>(form, "_answer").Text);
            Assert.Equal("I build payment APIs.", Prop(History(form)[0], "Answer"));
            Assert.Empty(Service.Bodies("/api/hints/generate"));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ServiceHintStreamsIsKeptAndAnOlderResultIsDropped()
    {
        // A body containing "first" streams slowly (two pieces at 300 ms each, about 600 ms); any
        // other body streams in about 20 ms, so the second question's hint finishes first.
        Service.Route("/api/hints/generate", (context, body) => body.Contains("first")
            ? FakeService.StreamAsync(context, 300, "old ", "hint")
            : FakeService.StreamAsync(context, 10, "new ", "hint"));
        WithOverlay(async form =>
        {
            await PairAsync();
            var answer = Get<RichTextBox>(form, "_answer");
            form.Accept(Transcript("the first question"));
            form.Accept(Transcript("the second question", 5000));
            await Until(() => answer.Text == "new hint");
            // 900 ms outlasts the slow stream, so a late old hint would have appeared by now if it
            // were going to.
            await Task.Delay(900);
            Assert.Equal("new hint", answer.Text);
            // The first question keeps an empty answer and the second keeps "new hint": the late
            // result is dropped, not stored.
            Assert.Equal(("", "new hint"), (Prop(History(form)[0], "Answer"), Prop(History(form)[1], "Answer")));
        });
    }

    [Fact]
    public void HintRequestsCarryTheLanguageTechnicalModeAndDetail()
    {
        // Every generate request gets an immediate one-piece stream.
        Service.Stream("/api/hints/generate", 0, "ok");
        WithOverlay(async form =>
        {
            await PairAsync();
            // The cached item does not match this question, so the hint comes from the service.
            Set(form, "_knowledgeCache", new List<DesktopKnowledgeItem> { Prepared });
            Set(form, "_outputLanguage", "en");
            JsonElement Request(int index) => JsonDocument.Parse(Service.Bodies("/api/hints/generate")[index]).RootElement;
            form.Accept(Transcript("How would you scale a payment service"));
            // Each step waits for the request count to rise by one, so Request(i) belongs to the
            // i-th step.
            await Until(() => Service.Bodies("/api/hints/generate").Length == 1);
            Get<Button>(form, "_technicalModeButton").PerformClick();
            await Until(() => Service.Bodies("/api/hints/generate").Length == 2);
            Get<Button>(form, "_expandHintButton").PerformClick();
            await Until(() => Service.Bodies("/api/hints/generate").Length == 3);
            Set(form, "_outputLanguage", "uk");
            // Regenerating after switching to "uk" sends the same question again with the new
            // language.
            Call(form, "RegenerateHintForCurrentQuestion");
            await Until(() => Service.Bodies("/api/hints/generate").Length == 4);

            Assert.Equal(("en", false, false), (Request(0).GetProperty("targetLanguage").GetString(), Request(0).GetProperty("technicalMode").GetBoolean(), Request(0).GetProperty("detailed").GetBoolean()));
            Assert.True(Request(1).GetProperty("technicalMode").GetBoolean());
            Assert.True(Request(2).GetProperty("detailed").GetBoolean());
            Assert.Equal("uk", Request(3).GetProperty("targetLanguage").GetString());
            Assert.Equal("How would you scale a payment service", Request(3).GetProperty("question").GetString());
        });
    }

    [Fact]
    public void TranslationStreamsIsCachedAndReaskedInANewLanguage()
    {
        // The answer depends on whether the body holds the quoted language "en"; other requests,
        // here "ru", get the other stream.
        Service.Route("/api/hints/translate", (context, body) => body.Contains("\"en\"")
            ? FakeService.StreamAsync(context, 5, "Tell ", "me")
            : FakeService.StreamAsync(context, 5, "Расскажи", " мне"));
        WithOverlay(async form =>
        {
            await PairAsync();
            Set(form, "_translationLanguage", "ru");
            var translated = Get<RichTextBox>(form, "_translatedQuestion");
            form.Accept(Transcript("Tell me"));
            // Awaited through reflection; the translation shows up in the history entry once the
            // stream ends.
            await CallAsync(form, "ToggleQuestionTranslationAsync");
            var entry = History(form)[0];
            await Until(() => Prop(entry, "Translation") == "Расскажи мне");
            Assert.Equal(("Расскажи мне", "ru"), (translated.Text, Prop(entry, "TranslationLanguage")));

            // Registered before ShowSettings so the timer finds the settings dialog while it is
            // open.
            var saved = OnDialog("Настройки", dialog =>
            {
                // The third picker sets the translation language; the settings test below shows
                // index 0 gives "ru", and index 2 here gives "en".
                All(dialog).OfType<ComboBox>().ElementAt(2).SelectedIndex = 2;
                All(dialog).OfType<Button>().Single(button => button.DialogResult == DialogResult.OK).PerformClick();
            });
            Call(form, "ShowSettings");
            await saved;
            await Until(() => Prop(entry, "Translation") == "Tell me");
            Assert.Equal(("Tell me", "en"), (translated.Text, Prop(entry, "TranslationLanguage")));
            // Two requests in total, one per language, so the new language triggers one more call.
            Assert.Equal(2, Service.Bodies("/api/hints/translate").Length);
        });
    }

    [Fact]
    public void ChoosingAnEarlierPhraseBringsBackItsQuestionHintAndTranslation()
    {
        WithOverlay(form =>
        {
            // Both transcripts match cached items, so no service is involved.
            Set(form, "_knowledgeCache", new List<DesktopKnowledgeItem> { Prepared, new("k2", "Why do you want to join", "Your product.", new List<string>()) });
            Set(form, "_translationLanguage", "uk");
            form.Accept(Transcript("Tell me about yourself"));
            var first = History(form)[0];
            // Translation and its language are written onto the entry directly, as if a
            // translation had already arrived.
            first.GetType().GetProperty("Translation")!.SetValue(first, "Розкажіть про себе");
            first.GetType().GetProperty("TranslationLanguage")!.SetValue(first, "uk");
            // The 9000 ms gap makes this a second question in the history.
            form.Accept(Transcript("Why do you want to join", 9000));

            var menu = (ContextMenuStrip)Call(form, "CreateQuestionHistoryMenu")!;
            // The menu lists the newest question first, marked as current with a check.
            Assert.StartsWith("✓", menu.Items[0].Text);
            Assert.EndsWith("Why do you want to join", menu.Items[0].Text);
            // Picking the earlier item restores its question, answer and translation into the
            // three boxes.
            menu.Items[1].PerformClick();
            Assert.Equal("Tell me about yourself", Get<RichTextBox>(form, "_question").Text);
            Assert.Equal("I build payment APIs.", Get<RichTextBox>(form, "_answer").Text);
            Assert.Equal("Розкажіть про себе", Get<RichTextBox>(form, "_translatedQuestion").Text);
            return Task.CompletedTask;
        });
    }
}
