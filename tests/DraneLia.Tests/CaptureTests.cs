/*
 * Jobs 6, 7 and 12's close: speech capture through the Flux path and the billed session, the
 * refused session, closing while capturing, the local path's phrase cutting and model download,
 * and transcripts turning into the question.
 */
using System.Collections;
using DraneLia.Desktop;
using NAudio.Wave;

namespace DraneLia.Tests;

public sealed class CaptureTests : TestBase
{
    /// <summary>
    /// Minimal Flux TurnInfo JSON carrying only the event name, turn index and transcript.
    /// </summary>
    private static string TurnInfo(string name, int turn, string transcript) =>
        $"{{\"type\":\"TurnInfo\",\"event\":\"{name}\",\"turn_index\":{turn},\"transcript\":\"{transcript}\"}}";

    /// <summary>
    /// A paying account: speech config returns a Flux token "tok-1". Tracking answers 5 minutes
    /// (300 seconds) billable when the body contains "start", and zero otherwise. Sync reports no
    /// active interview.
    /// </summary>
    private static void PaidService()
    {
        Service.Json("/api/desktop/speech-config", 200, "{\"provider\":\"deepgram_flux\",\"accessToken\":\"tok-1\"}");
        Service.Route("/api/session/track", (context, body) => FakeService.WriteAsync(context, 200,
            body.Contains("\"start\"") ? "{\"balanceMinutes\":5,\"isBillable\":true,\"remainingSeconds\":300}" : "{\"balanceMinutes\":0,\"remainingSeconds\":0}",
            "application/json"));
        Service.Json("/api/extension/balance", 200, "{\"balanceMinutes\":5,\"email\":\"me@example.com\"}");
        Service.Json("/api/extension/sync", 200, "{\"interview\":null}");
    }

    [Fact]
    public void FluxCaptureShowsTheQuestionCountsDownAndEndsTheBilledSessionAtZero()
    {
        PaidService();
        // The fake Flux server is given an Update and then an EndOfTurn for turn 0. The question
        // is expected to end as the EndOfTurn transcript.
        using var flux = new FakeFlux(3200, TurnInfo("Update", 0, "tell me"), TurnInfo("EndOfTurn", 0, "tell me about yourself"));
        WithOverlay(async form =>
        {
            await PairAsync();
            Set(form, "_uiLanguage", "ru");
            Set(form, "_recognitionLanguage", "en");
            var button = Get<Button>(form, "_captureButton");
            await CallAsync(form, "ToggleStandaloneAudioAsync", button);
            Assert.Equal("Остановить распознавание", button.Text);
            // The timer may read 05:00 or 04:5x, allowing a few seconds to pass before the check.
            Assert.Matches("Осталось: 0(5:00|4:5[0-9])", Get<Label>(form, "_captureTimeLabel").Text);

            await Until(() => Get<RichTextBox>(form, "_question").Text == "tell me about yourself");
            // Flux is called with the token from speech config and the English model, because the
            // recognition language is "en".
            Assert.Contains("Bearer tok-1", flux.Authorization);
            Assert.Contains("model=flux-general-en", flux.RequestLine);

            // Moving the start 301 s into the past exceeds the 300 seconds granted. One timer tick
            // must stop capture and send an "end" track with the same sessionId as the "start".
            Set(form, "_captureStartedAt", DateTimeOffset.UtcNow.AddSeconds(-301));
            Call(form, "UpdateCaptureTimer");
            await Until(() => Get<object?>(form, "_standaloneAudio") is null && Service.Bodies("/api/session/track").Length == 2);
            var track = Service.Bodies("/api/session/track");
            Assert.Contains("\"action\":\"end\"", track[1]);
            Assert.Equal(SessionId(track[0]), SessionId(track[1]));
            Assert.Equal("Начать распознавание", button.Text);
            await Until(() => flux.ClosedByClient);
        });
    }

    /// <summary>
    /// Reads the sessionId property from a track request body.
    /// </summary>
    private static string SessionId(string body) => System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("sessionId").GetString()!;

    [Fact]
    public void RefusedSessionShowsTheMinutesDialogAndCleansCaptureUp()
    {
        Service.Json("/api/desktop/speech-config", 200, "{\"provider\":\"deepgram_flux\",\"accessToken\":\"tok-1\"}");
        // The session start is refused with 402. The test expects the minutes dialog, no capture
        // object or session id left behind, the button enabled again, exactly one track call and
        // the Flux socket closed by the client.
        Service.Json("/api/session/track", 402, "{\"error\":\"no minutes\"}");
        using var flux = new FakeFlux(int.MaxValue);
        WithOverlay(async form =>
        {
            await PairAsync();
            var button = Get<Button>(form, "_captureButton");
            var dialog = OnDialog("Минуты закончились", minutes => minutes.Close());
            await CallAsync(form, "ToggleStandaloneAudioAsync", button);
            await dialog;
            Assert.Null(Get<object?>(form, "_standaloneAudio"));
            Assert.Null(Get<string?>(form, "_standaloneSessionId"));
            Assert.True(button.Enabled);
            Assert.Equal((string)Call(form, "Ui", "Начать распознавание")!, button.Text);
            Assert.Single(Service.Bodies("/api/session/track"));
            await Until(() => flux.ClosedByClient);
        });
    }

    [Fact]
    public void ClosingWhileCapturingStopsCaptureAndEndsTheSessionFirst()
    {
        PaidService();
        using var flux = new FakeFlux(int.MaxValue);
        // Uses its own form rather than WithOverlay so that Close can be observed while capture
        // runs.
        OnUiThread(async () =>
        {
            await PairAsync();
            var form = new OverlayForm();
            form.Show();
            await CallAsync(form, "ToggleStandaloneAudioAsync", Get<Button>(form, "_captureButton"));
            // Close does not dispose the form at once. Disposal comes later, and by then the last
            // track body is "end" and Flux has been closed by the client.
            form.Close();
            Assert.False(form.IsDisposed);
            await Until(() => form.IsDisposed);
            Assert.Contains("\"action\":\"end\"", Service.Bodies("/api/session/track").Last());
            Assert.True(flux.ClosedByClient);
        });
    }

    [Fact]
    public void LocalPathCutsPhrasesByLoudness()
    {
        using var transcriber = new SystemAudioTranscriber(-1, "session", "uk", _ => { });
        var capture = new WasapiLoopbackCapture();
        Set(transcriber, "_capture", capture);
        Call(transcriber, "OpenSegmentWriter", capture.WaveFormat);
        var segments = Get<ICollection>(transcriber, "_segments");
        // Feeds buffers of 3840 bytes, that is 960 floats of the given magnitude with alternating
        // sign, into the capture callback the given number of times.
        void Feed(float level, int buffers)
        {
            var bytes = new byte[3840];
            for (var offset = 0; offset < bytes.Length; offset += 4)
                BitConverter.GetBytes(offset % 8 == 0 ? level : -level).CopyTo(bytes, offset);
            for (var index = 0; index < buffers; index++)
                Call(transcriber, "OnDataAvailable", null, new WaveInEventArgs(bytes, bytes.Length));
        }

        // Silence yields no segment, and 100 loud buffers followed by 25 quiet ones yield one. A
        // further 50 loud and 25 quiet buffers leave the count at one. 1400 loud buffers with no
        // quiet produce a second segment.
        Feed(0, 100);
        Assert.Empty(segments);
        Feed(0.2f, 100);
        Feed(0, 25);
        Assert.Single(segments);
        Feed(0.2f, 50);
        Feed(0, 25);
        Assert.Single(segments);
        Feed(0.2f, 1400);
        Assert.Equal(2, segments.Count);
        Set(transcriber, "_capture", null);
    }

    [Fact]
    public async Task ModelDownloadRefusesTooLargeAndTooSmallModels()
    {
        var transcriber = new SystemAudioTranscriber(-1, "session", "uk", _ => { });
        var model = Path.Combine(DataFolder, "models", "ggml-tiny.bin");
        File.Delete(model);
        // Advertises 300 MiB, sends one byte and aborts. The size check must reject the model as
        // too large.
        Service.Route("/models/ggml-tiny.bin", (context, _) =>
        {
            context.Response.ContentLength64 = 300L * 1024 * 1024;
            context.Response.OutputStream.Write(new byte[1], 0, 1);
            context.Response.Abort();
            return Task.CompletedTask;
        });
        var large = await Assert.ThrowsAsync<InvalidDataException>(() => CallAsync(transcriber, "EnsureModelAsync"));
        Assert.Equal("Размер модели распознавания превышает допустимый.", large.Message);

        // A complete 4096-byte body is rejected as corrupt, and neither the model file nor its
        // ".download" file may remain.
        Service.Json("/models/ggml-tiny.bin", 200, new string('x', 4096));
        var small = await Assert.ThrowsAsync<InvalidDataException>(() => CallAsync(transcriber, "EnsureModelAsync"));
        Assert.Equal("Скачанная модель распознавания повреждена.", small.Message);
        Assert.False(File.Exists(model));
        Assert.False(File.Exists(model + ".download"));
    }

    [Fact]
    public void TranscriptsBecomeTheQuestionMergedByGapOrByTurn()
    {
        // Local transcripts carry the silence gap before them. Flux transcripts carry an event and
        // a turn index, and only EndOfTurn is final.
        static OverlayPayload Local(string text, long? gap) => new() { Type = "SYSTEM_AUDIO_TRANSCRIPT", Text = text, SpeechGapMs = gap };
        static OverlayPayload Flux(string name, int turn, string text) =>
            new() { Type = "SYSTEM_AUDIO_TRANSCRIPT", TranscriptEvent = name, TurnIndex = turn, Text = text, IsTurnFinal = name == "EndOfTurn" };
        WithOverlay(form =>
        {
            var question = Get<RichTextBox>(form, "_question");
            var history = Get<IList>(form, "_recentQuestions");
            // A 600 ms gap joins the two local pieces into one question and one history entry.
            // After that, "Why us?" (5000 ms) and "And the salary" (300 ms) each end up as a
            // separate question, giving three entries.
            form.Accept(Local("Tell me", null));
            form.Accept(Local("about yourself", 600));
            Assert.Equal(("Tell me about yourself", 1), (question.Text, history.Count));
            form.Accept(Local("Why us?", 5000));
            form.Accept(Local("And the salary", 300));
            Assert.Equal(("And the salary", 3), (question.Text, history.Count));

            // A Flux Update shows partial text without adding to the history.
            form.Accept(Flux("Update", 0, "What is"));
            Assert.Equal(("What is", 3), (question.Text, history.Count));
            // Turn 1's final text is appended to turn 0's final text, and together they form one
            // new history entry.
            form.Accept(Flux("EndOfTurn", 0, "What is a deadlock"));
            form.Accept(Flux("Update", 1, "and how"));
            form.Accept(Flux("EndOfTurn", 1, "and how do you avoid it"));
            Assert.Equal(("What is a deadlock and how do you avoid it", 4), (question.Text, history.Count));
            // Placing the last turn end 10 s in the past makes turn 2 start a fresh question.
            Set(form, "_fluxLastTurnEndedAt", DateTimeOffset.UtcNow.AddSeconds(-10));
            form.Accept(Flux("EndOfTurn", 2, "Next question"));
            Assert.Equal(("Next question", 5), (question.Text, history.Count));
            return Task.CompletedTask;
        });
    }
}
