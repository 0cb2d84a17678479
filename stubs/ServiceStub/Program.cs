/*
 * Local stand-in for the account's web service that DesktopApiClient calls, and for Deepgram's Flux
 * streaming speech recognition (/v2/listen), served together on loopback. The account, its one-time
 * pairing codes and its interviews come from data.json beside the program; issued keys, used codes,
 * speech tokens and the active interview live in memory only. Billing always answers unpaid: no
 * minutes, not unlimited, no wallet money, and a session start is refused with 402. Translation
 * transliterates between Cyrillic and Latin script, hints are an answer outline built from the
 * question's own longest words, and the Flux stand-in describes the loudness of the audio it hears.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Encoder = Stub.Json.Encoder);
var app = builder.Build();
app.UseWebSockets();

var data = JsonSerializer.Deserialize<AccountData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), Stub.Json)!;
var appKeys = new ConcurrentDictionary<string, bool>();
var usedCodes = new ConcurrentDictionary<string, bool>();
var speechTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var activeId = data.Interviews.FirstOrDefault(interview => interview.Active)?.Id;

// Every /api call except pairing needs a key that this process issued.
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if (path.StartsWithSegments("/api") && path != "/api/extension/token" && !appKeys.ContainsKey(Bearer(context) ?? ""))
    {
        await Error(401, "Ключ приложения недействителен или отозван. Подключите аккаунт заново.").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapPost("/api/extension/token", (PairRequest body) =>
{
    var code = body.Code?.Trim().ToUpperInvariant() ?? "";
    if (!data.Codes.Contains(code) || !usedCodes.TryAdd(code, true)) return Error(400, "Код неверный или уже использован.");
    var key = NewKey();
    appKeys[key] = true;
    return Results.Ok(new { token = key });
});

app.MapGet("/api/extension/interviews", () => Results.Ok(new
{
    email = data.Email, balance_minutes = 0, is_unlimited = false, wallet_balance = 0,
    interviews = data.Interviews.Select(interview => new
    {
        id = interview.Id, company_name = interview.Company, position_title = interview.Position,
        is_active = interview.Id == activeId, knowledge_count = interview.Knowledge.Count
    })
}));

app.MapPost("/api/extension/interviews", (ActivateRequest body) =>
{
    if (data.Interviews.All(interview => interview.Id != body.InterviewId)) return Error(404, "Собеседование не найдено.");
    activeId = body.InterviewId;
    return Results.Ok(new { ok = true });
});

app.MapGet("/api/extension/balance", () => Results.Ok(new
{
    email = data.Email, balanceMinutes = 0, isUnlimited = false, walletBalance = 0, remainingSeconds = 0
}));

app.MapGet("/api/extension/sync", () =>
{
    var active = data.Interviews.FirstOrDefault(interview => interview.Id == activeId);
    return Results.Ok(new
    {
        interview = active is null ? null : new
        {
            id = active.Id, company_name = active.Company, position_title = active.Position,
            knowledge_items = active.Knowledge.Select(item => new { id = item.Id, title = item.Title, full_answer = item.Answer, keywords = item.Keywords })
        }
    });
});

// Flux covers English and Russian (and detection); anything else goes to the local recogniser.
app.MapPost("/api/desktop/speech-config", (SpeechRequest body) =>
{
    if (body.RecognitionLanguage is not ("en" or "ru" or "auto"))
        return Results.Ok(new { provider = "local_whisper", accessToken = (string?)null, fallbackToLocal = true });
    var token = NewKey();
    speechTokens[token] = DateTimeOffset.UtcNow.AddMinutes(5);
    return Results.Ok(new { provider = "deepgram_flux", accessToken = token, fallbackToLocal = false });
});

app.MapPost("/api/session/track", (TrackRequest body) => body.Action switch
{
    "start" => Error(402, "Недостаточно минут на балансе. Пополните баланс на сайте, чтобы начать распознавание."),
    "end" => Results.Ok(new { balanceMinutes = 0, isBillable = false, isUnlimited = false, remainingSeconds = 0, created_at = DateTime.UtcNow.ToString("o") }),
    _ => Error(400, "Неизвестное действие сеанса.")
});

app.MapPost("/api/hints/translate", (TranslateRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "Нет текста для перевода.");
    var translation = Stub.Transliterate(body.Text, Stub.Language(body.TargetLanguage));
    return body.Stream ? EventStream(translation) : Results.Ok(new { translation });
});

app.MapPost("/api/hints/generate", (HintRequest body) =>
{
    var words = Stub.KeyWords(body.Question ?? "", body.Detailed ? 5 : 3);
    if (words.Count == 0) return Error(400, "Вопрос пуст — подсказку составить не из чего.");
    return EventStream(Stub.Hint(words, Stub.Language(body.TargetLanguage), body.TechnicalMode, body.Detailed));
});

// The Flux stand-in accepts only an unexpired speech token from /api/desktop/speech-config.
app.Map("/v2/listen", async (HttpContext context) =>
{
    var token = Bearer(context);
    if (token is null || !speechTokens.TryGetValue(token, out var expires) || expires < DateTimeOffset.UtcNow)
    {
        await Error(401, "Токен распознавания недействителен или истёк.").ExecuteAsync(context);
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        await Error(400, "Нужно подключение WebSocket.").ExecuteAsync(context);
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var query = context.Request.Query;
    try { await new FluxSession(socket, query["model"], query["encoding"], query["sample_rate"], query["language_hint"]).RunAsync(); }
    catch (WebSocketException) { }
});

app.Run();

static string? Bearer(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
}

static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

static IResult Error(int status, string message) => Results.Json(new { error = message }, Stub.Json, statusCode: status);

/// <summary>
/// Sends the text as server-sent events in the chat-completion delta form, a word (with the
/// whitespace before it) per event, flushed 20 ms apart, then the [DONE] marker.
/// </summary>
static IResult EventStream(string text) => Results.Stream(async body =>
{
    foreach (Match piece in Regex.Matches(text, @"\s*\S+"))
    {
        var chunk = JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece.Value } } } }, Stub.Json);
        await body.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk + "\n\n"));
        await body.FlushAsync();
        await Task.Delay(20);
    }
    await body.WriteAsync("data: [DONE]\n\n"u8.ToArray());
}, "text/event-stream");

record AccountData(string Email, List<string> Codes, List<InterviewData> Interviews);
record InterviewData(string Id, string Company, string Position, bool Active, List<KnowledgeData> Knowledge);
record KnowledgeData(string Id, string Title, string Answer, List<string> Keywords);
record PairRequest(string? Code, string? Label);
record ActivateRequest(string? InterviewId);
record SpeechRequest(string? RecognitionLanguage);
record TrackRequest(string? Action, string? SessionId, string? ClientType, string? RecognitionProvider);
record TranslateRequest(string? Text, string? TargetLanguage, bool Stream);
record HintRequest(string? Question, string? TargetLanguage, bool TechnicalMode, bool Detailed);

/// <summary>
/// The stand-in's text work: JSON settings, script transliteration in place of translation, and
/// answer outlines in place of a language model.
/// </summary>
static class Stub
{
    /// <summary>Web defaults, with Cyrillic written as is rather than as \u escapes.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    static readonly Dictionary<string, string> ToLatin = Table("а=a б=b в=v г=g д=d е=e ё=yo ж=zh з=z и=i й=y к=k л=l м=m н=n о=o п=p р=r с=s т=t у=u ф=f х=kh ц=ts ч=ch ш=sh щ=shch ъ= ы=y ь= э=e ю=yu я=ya і=i ї=yi є=ye ґ=g");
    static readonly Dictionary<string, string> ToRussian = Table("shch=щ sh=ш ch=ч zh=ж kh=х ts=ц th=т ph=ф ck=к yo=ё yu=ю ya=я a=а b=б c=к d=д e=е f=ф g=г h=х i=и j=дж k=к l=л m=м n=н o=о p=п q=к r=р s=с t=т u=у v=в w=в x=кс y=и z=з");
    static readonly Dictionary<string, string> ToUkrainian = new(ToRussian) { ["i"] = "і", ["h"] = "г", ["g"] = "ґ", ["ye"] = "є", ["yi"] = "ї", ["yo"] = "йо" };

    static Dictionary<string, string> Table(string pairs) => pairs.Split(' ').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);

    /// <summary>Any target other than "en" or "uk" is Russian, as in the desktop client.</summary>
    internal static string Language(string? target) => target is "en" or "uk" ? target : "ru";

    /// <summary>
    /// Cyrillic becomes Latin for "en"; Latin becomes Cyrillic for "ru"/"uk", longest letter group
    /// first ("shch" before "sh" before "s"). Other characters are kept; a capital stays capital.
    /// </summary>
    internal static string Transliterate(string text, string target)
    {
        var table = target == "en" ? ToLatin : target == "uk" ? ToUkrainian : ToRussian;
        var result = new StringBuilder();
        for (int i = 0; i < text.Length;)
        {
            string? piece = null;
            int used = 1;
            for (int n = Math.Min(4, text.Length - i); n >= 1 && piece is null; n--)
                if (table.TryGetValue(text.Substring(i, n).ToLowerInvariant(), out piece)) used = n;
            if (piece is null) result.Append(text[i]);
            else result.Append(char.IsUpper(text[i]) && piece.Length > 0 ? char.ToUpperInvariant(piece[0]) + piece[1..] : piece);
            i += used;
        }
        return result.ToString();
    }

    /// <summary>The question's longest distinct words, longest first.</summary>
    internal static List<string> KeyWords(string question, int count) => Regex.Matches(question, @"\p{L}[\p{L}\p{N}+#'’-]*")
        .Select(match => match.Value).DistinctBy(word => word.ToLowerInvariant()).OrderByDescending(word => word.Length).Take(count).ToList();

    static readonly Dictionary<string, string[]> Outline = new()
    {
        ["ru"] = ["План ответа про {0}:", "Коротко определите «{0}» и зачем это нужно.", "Опишите, как «{0}» устроено на практике.", "Приведите пример из своего опыта, где было важно «{0}».", "Назовите ограничения и компромиссы, связанные с «{0}».", "Завершите выводом: когда вы выбираете «{0}» и почему.", "Технические детали: сложность, производительность и поведение при сбоях для {0}."],
        ["uk"] = ["План відповіді щодо {0}:", "Коротко визначте «{0}» і навіщо це потрібно.", "Поясніть, як «{0}» працює на практиці.", "Наведіть приклад зі свого досвіду, де було важливо «{0}».", "Назвіть обмеження та компроміси, пов'язані з «{0}».", "Завершіть висновком: коли ви обираєте «{0}» і чому.", "Технічні деталі: складність, продуктивність і поведінка під час збоїв для {0}."],
        ["en"] = ["Answer outline for {0}:", "Briefly define “{0}” and why it matters.", "Explain how “{0}” works in practice.", "Give an example from your experience where “{0}” mattered.", "Name the limits and trade-offs of “{0}”.", "Close with a conclusion: when you would choose “{0}” and why.", "Technical details: complexity, performance and failure behaviour for {0}."],
    };

    /// <summary>
    /// An outline of three points (five when detailed) over the key words in turn, plus a
    /// technical-detail line in technical mode.
    /// </summary>
    internal static string Hint(List<string> words, string language, bool technical, bool detailed)
    {
        var lines = Outline[language];
        var quoted = string.Join(", ", words.Select(word => language == "en" ? $"“{word}”" : $"«{word}»"));
        var points = detailed ? new[] { 1, 2, 3, 4, 5 } : [1, 2, 5];
        var text = new StringBuilder(string.Format(lines[0], quoted));
        for (int i = 0; i < points.Length; i++) text.Append('\n').Append(i + 1).Append(". ").Append(string.Format(lines[points[i]], words[i % words.Count]));
        if (technical) text.Append('\n').Append(string.Format(lines[6], quoted));
        return text.ToString();
    }
}

/// <summary>
/// One /v2/listen connection: cuts 16-bit mono PCM into 20 ms frames, treats a frame whose RMS
/// reaches 0.02 of full scale as speech, and sends Flux TurnInfo events whose transcript describes
/// the speech heard so far (length, loud bursts, syllable-like peaks, level).
/// </summary>
sealed class FluxSession(WebSocket socket, string? model, string? encoding, string? sampleRate, string? languageHint)
{
    const double Threshold = 0.02, FrameSeconds = 0.02, UpdateSeconds = 0.25, EndQuietSeconds = 0.6;
    readonly string _requestId = Guid.NewGuid().ToString();
    int _sequence, _frames, _turnIndex, _bursts, _peaks, _loudFrames;
    bool _inTurn, _wasLoud, _rising;
    double _turnStart, _lastLoud, _lastSent, _loudSum, _low, _high;

    internal async Task RunAsync()
    {
        if (encoding != "linear16" || model is not ("flux-general-en" or "flux-general-multi") || !int.TryParse(sampleRate, out var rate) || rate is < 8000 or > 48000)
        {
            await SendAsync(new { type = "Error", code = "INVALID_QUERY", description = "Expected model flux-general-en or flux-general-multi, encoding=linear16 and a sample_rate from 8000 to 48000." });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "INVALID_QUERY", default);
            return;
        }
        await SendAsync(new { type = "Connected", request_id = _requestId, sequence_id = 0 });
        var frame = new byte[rate / 50 * 2];
        int carried = 0;
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (true)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default); message.Write(buffer, 0, result.Count); }
            while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return;
            }
            if (result.MessageType == WebSocketMessageType.Text)
            {
                if (!IsCloseStream(message.ToArray())) continue;
                if (_inTurn) await SendTurnAsync("EndOfTurn");
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return;
            }
            var bytes = message.GetBuffer();
            for (int offset = 0, length = (int)message.Length; offset < length;)
            {
                var count = Math.Min(frame.Length - carried, length - offset);
                Buffer.BlockCopy(bytes, offset, frame, carried, count);
                carried += count;
                offset += count;
                if (carried < frame.Length) continue;
                carried = 0;
                await FrameAsync(Rms(frame));
            }
        }
    }

    static bool IsCloseStream(byte[] text)
    {
        try { using var json = JsonDocument.Parse(text); return json.RootElement.TryGetProperty("type", out var type) && type.GetString() == "CloseStream"; }
        catch (JsonException) { return false; }
    }

    static double Rms(byte[] frame)
    {
        double sum = 0;
        for (int i = 0; i + 1 < frame.Length; i += 2) { var value = BitConverter.ToInt16(frame, i) / 32768.0; sum += value * value; }
        return Math.Sqrt(sum / (frame.Length / 2));
    }

    /// <summary>
    /// A peak is a rise to 1.5 times the last low that then falls below 0.6 of its high, so a steady
    /// tone counts once and each syllable-like swell counts again.
    /// </summary>
    async Task FrameAsync(double level)
    {
        var now = ++_frames * FrameSeconds;
        var loud = level >= Threshold;
        if (!_rising && loud && level > _low * 1.5) { _rising = true; _high = level; }
        else if (_rising && level < _high * 0.6) { _rising = false; _low = level; _peaks++; }
        else if (_rising) _high = Math.Max(_high, level);
        else _low = Math.Min(_low, level);

        var started = false;
        if (loud)
        {
            if (!_inTurn)
            {
                (_inTurn, started, _turnStart, _bursts, _peaks, _loudFrames, _loudSum) = (true, true, now - FrameSeconds, 0, 0, 0, 0);
            }
            if (!_wasLoud) _bursts++;
            _lastLoud = now;
            _loudFrames++;
            _loudSum += level;
        }
        _wasLoud = loud;
        if (started) await SendTurnAsync("StartOfTurn");
        else if (_inTurn && now - _lastLoud >= EndQuietSeconds - 1e-9) await SendTurnAsync("EndOfTurn");
        else if (_inTurn && now - _lastSent >= UpdateSeconds - 1e-9) await SendTurnAsync("Update");
    }

    async Task SendTurnAsync(string turnEvent)
    {
        var now = _frames * FrameSeconds;
        _lastSent = now;
        await SendAsync(new
        {
            type = "TurnInfo", request_id = _requestId, sequence_id = ++_sequence, @event = turnEvent, turn_index = _turnIndex,
            audio_window_start = Math.Round(_turnStart, 2), audio_window_end = Math.Round(now, 2), transcript = Describe(),
            words = Array.Empty<object>(), end_of_turn_confidence = Math.Round(Math.Clamp((now - _lastLoud) / EndQuietSeconds, 0, 1), 2)
        });
        if (turnEvent != "EndOfTurn") return;
        _turnIndex++;
        _inTurn = false;
    }

    /// <summary>Russian when the language hint asks for it, otherwise English.</summary>
    string Describe()
    {
        var seconds = (_lastLoud - _turnStart).ToString("0.0", CultureInfo.InvariantCulture);
        var peaks = _peaks + (_rising ? 1 : 0);
        var decibels = Math.Round(20 * Math.Log10(_loudSum / Math.Max(1, _loudFrames)));
        return languageHint is "ru" or "uk"
            ? $"Речь {seconds.Replace('.', ',')} с: громких всплесков {_bursts}, слогоподобных пиков {peaks}, средний уровень {decibels} дБFS."
            : $"Speech {seconds} s: {_bursts} loud bursts, {peaks} syllable-like peaks, average level {decibels} dBFS.";
    }

    Task SendAsync(object payload) => socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(payload, Stub.Json)), WebSocketMessageType.Text, true, default);
}
