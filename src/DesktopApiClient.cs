/*
 * Links the desktop app to an online account and calls that account's web service over HTTP with a
 * bearer key. PairAsync trades a one-time code for a key, encrypts it for the current Windows user
 * and writes it to a per-user file. Every later call reads and decrypts that file again through
 * ReadToken, so clearing or re-pairing takes effect on the next request. Authorized requests are
 * built by CreateAuthorizedRequest and sent through one shared HttpClient. EnsureSuccess,
 * AuthorizedGetAsync and ReadError turn 401 into DesktopAuthenticationException, 402 into
 * InsufficientMinutesException and other failures into InvalidOperationException, using the
 * server's error text when it has one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraneLia.Desktop;

internal static class DesktopApiClient
{
    /// <summary>
    /// DRANELIA_API_URL points the app at another address of the service, such as a local stand-in.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRANELIA_API_URL") is { Length: > 0 } address
        ? address.TrimEnd('/')
        : "https://hints-service.example";
    /// <summary>
    /// One client is reused for every call, and the 45 second limit applies to each send.
    /// TrackSessionAsync adds its own shorter 12 second cancellation on top.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// The key file sits under the user's local application data, so it is per Windows user,
    /// matching the CurrentUser scope used to encrypt it.
    /// </summary>
    private static readonly string TokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneLia", "device.token");

    /// <summary>
    /// Returns null when the file is absent or cannot be read or decrypted, for example when
    /// another Windows user wrote it. Every exception is swallowed, so callers treat any failure as
    /// "not paired".
    /// </summary>
    internal static string? ReadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            var protectedData = File.ReadAllBytes(TokenPath);
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch { return null; }
    }

    internal static void ClearToken()
    {
        // Errors such as a locked file are ignored, so the key file can remain after this returns.
        try { File.Delete(TokenPath); } catch { }
    }

    /// <summary>
    /// No bearer header is sent because no key exists yet. On success the new key overwrites any
    /// earlier file.
    /// </summary>
    internal static async Task PairAsync(string code)
    {
        using var response = await Http.PostAsJsonAsync(BaseUrl + "/api/extension/token", new { code, label = "DraneLia for Windows" });
        // The body is parsed before the status check, so both success and error replies are
        // expected to be JSON.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(json.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "Код неверный или срок его действия истёк.");

        // GetProperty throws KeyNotFoundException if "token" is missing; the ?? only covers a JSON
        // null value.
        var token = json.RootElement.GetProperty("token").GetString()
            ?? throw new InvalidOperationException("Сайт не вернул ключ подключения.");
        // Creates the folder before the first write and does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        // DPAPI current-user protection means only this Windows account can decrypt the key again
        // in ReadToken.
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, protectedData);
    }

    internal static async Task<string> TranslateQuestionAsync(string text, string targetLanguage, CancellationToken cancellationToken = default)
    {
        // Any target other than "en" or "uk" becomes "ru"; for example "de" or "" is sent as "ru".
        var outputLanguage = targetLanguage is "en" or "uk" ? targetLanguage : "ru";
        var token = ReadToken();
        // The key is checked before any network call, so an unpaired app fails at once. A 401 here
        // becomes InvalidOperationException, not DesktopAuthenticationException.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Подключите аккаунт через код с сайта.");

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/hints/translate")
        {
            Content = JsonContent.Create(new { text, targetLanguage = outputLanguage })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // An error reply that is not JSON, such as a proxy's HTML page, is read as an empty object,
        // so the status message below is shown.
        using var json = JsonDocument.Parse(response.IsSuccessStatusCode || body.TrimStart().StartsWith("{", StringComparison.Ordinal) ? body : "{}");
        if (!response.IsSuccessStatusCode)
        {
            // Uses the server's error text if present, otherwise a message with the numeric
            // status, such as 500.
            throw new InvalidOperationException(
                json.RootElement.TryGetProperty("error", out var error)
                    ? error.GetString() ?? "Не удалось перевести вопрос."
                    : $"Сайт вернул ошибку ({(int)response.StatusCode}).");
        }

        return json.RootElement.GetProperty("translation").GetString()
            ?? throw new InvalidOperationException("Перевод не получен.");
    }

    /// <summary>
    /// Calls the same endpoint with stream = true and reads server-sent events whose data lines
    /// carry JSON chunks in choices[0].delta.content form. After each chunk, onPartial receives the
    /// whole text so far, not just the new piece. The callback runs on whatever thread resumes
    /// after the await.
    /// </summary>
    internal static async Task<string> TranslateQuestionStreamingAsync(string text, string targetLanguage, Action<string> onPartial, CancellationToken cancellationToken = default)
    {
        var outputLanguage = targetLanguage is "en" or "uk" ? targetLanguage : "ru";
        var token = ReadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Подключите аккаунт через код с сайта.");

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/hints/translate")
        {
            Content = JsonContent.Create(new { text, targetLanguage = outputLanguage, stream = true })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // ResponseHeadersRead returns once the headers arrive, so the body can be read line by
        // line while the server is still sending it.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(await response.Content.ReadAsStringAsync(cancellationToken), (int)response.StatusCode));

        return await ReadEventStreamAsync(response, onPartial, "Перевод не получен.", cancellationToken);
    }

    /// <summary>
    /// Asks the service for a hint to the question, in the hint language, with technicalMode for a
    /// technical interview and detailed for a fuller hint. The reply is the same event stream as
    /// the streamed translation, and onPartial receives the whole text so far.
    /// </summary>
    internal static async Task<string> GenerateHintStreamingAsync(string question, string targetLanguage, bool technicalMode, bool detailed, Action<string> onPartial, CancellationToken cancellationToken = default)
    {
        var outputLanguage = targetLanguage is "en" or "uk" ? targetLanguage : "ru";
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "/api/hints/generate", new { question, targetLanguage = outputLanguage, technicalMode, detailed, stream = true });
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw CreateAuthenticationException();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadError(await response.Content.ReadAsStringAsync(cancellationToken), (int)response.StatusCode));
        return await ReadEventStreamAsync(response, onPartial, "Подсказка не получена.", cancellationToken);
    }

    /// <summary>
    /// Reads server-sent events whose data lines carry JSON chunks in choices[0].delta.content
    /// form, and returns the whole text; emptyMessage is thrown when no text came.
    /// </summary>
    private static async Task<string> ReadEventStreamAsync(HttpResponseMessage response, Action<string> onPartial, string emptyMessage, CancellationToken cancellationToken)
    {
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        var text = new StringBuilder();
        // ReadLineAsync returns null at the end of the stream, which ends the loop.
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Lines without the "data:" prefix, such as blank event separators, carry no payload
            // and are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Drops the five-character prefix and the spaces around it; "data: {...}" yields
            // "{...}". Empty payloads and the "[DONE]" marker hold no text.
            var payload = line[5..].Trim();
            if (payload.Length == 0 || payload == "[DONE]") continue;
            // Each chunk is parsed on its own. A malformed one is dropped by the JsonException
            // catch, and reading continues.
            try
            {
                using var json = JsonDocument.Parse(payload);
                if (!json.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0) continue;
                // Only a string content counts. Deltas with null or missing content are skipped.
                var content = choices[0].TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                if (string.IsNullOrEmpty(content)) continue;
                text.Append(content);
                // For example, chunks "Hel" then "lo" produce the callbacks "Hel" and then
                // "Hello".
                onPartial(text.ToString());
            }
            catch (JsonException) { }
        }
        // Only the final text is trimmed; the partial texts are passed on untrimmed. An empty
        // result throws, so callers never get an empty translation.
        var result = text.ToString().Trim();
        return result.Length > 0 ? result : throw new InvalidOperationException(emptyMessage);
    }

    /// <summary>
    /// Reads snake_case fields, unlike the camelCase balance endpoint. Every field except
    /// wallet_balance is required and throws KeyNotFoundException if absent. A missing or
    /// non-decimal wallet value becomes 0.
    /// </summary>
    internal static async Task<DesktopAccount> GetAccountAsync()
    {
        using var response = await AuthorizedGetAsync("/api/extension/interviews");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        EnsureSuccess(response, json);
        var root = json.RootElement;
        // ToList builds the list before the JsonDocument is disposed at the end of the method. A
        // lazy Select would read JsonElements after disposal.
        var interviews = root.GetProperty("interviews").EnumerateArray().Select(item => new DesktopInterview(
            item.GetProperty("id").GetString() ?? "",
            item.GetProperty("company_name").GetString() ?? "",
            item.GetProperty("position_title").GetString() ?? "",
            item.GetProperty("is_active").GetBoolean(),
            item.GetProperty("knowledge_count").GetInt32())).ToList();
        return new(
            root.GetProperty("email").GetString() ?? "",
            root.GetProperty("balance_minutes").GetInt32(),
            root.GetProperty("is_unlimited").GetBoolean(),
            interviews,
            root.TryGetProperty("wallet_balance", out var wallet) && wallet.TryGetDecimal(out var walletBalance) ? walletBalance : 0m);
    }

    /// <summary>
    /// Every field is optional here. Missing or wrongly typed values fall back to 0, false or "",
    /// so a partial reply never throws during mapping.
    /// </summary>
    internal static async Task<DesktopBalance> GetBalanceAsync()
    {
        using var response = await AuthorizedGetAsync("/api/extension/balance");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        EnsureSuccess(response, json);
        var root = json.RootElement;
        return new(
            root.TryGetProperty("balanceMinutes", out var minutes) && minutes.TryGetInt32(out var balanceMinutes) ? balanceMinutes : 0,
            root.TryGetProperty("isUnlimited", out var unlimited) && unlimited.ValueKind == JsonValueKind.True,
            root.TryGetProperty("walletBalance", out var wallet) && wallet.TryGetDecimal(out var walletBalance) ? walletBalance : 0m,
            root.TryGetProperty("email", out var email) ? email.GetString() ?? "" : "",
            root.TryGetProperty("remainingSeconds", out var seconds) && seconds.TryGetInt32(out var remainingSeconds) ? remainingSeconds : 0);
    }

    /// <summary>
    /// Posts the recognition language to get the speech settings. The provider defaults to
    /// "local_whisper" when absent or null, accessToken may be null, and fallbackToLocal is set
    /// only by a literal JSON true.
    /// </summary>
    internal static async Task<DesktopSpeechConfig> GetSpeechConfigAsync(string recognitionLanguage)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "/api/desktop/speech-config", new { recognitionLanguage });
        using var response = await Http.SendAsync(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        EnsureSuccess(response, json);
        var root = json.RootElement;
        var provider = root.TryGetProperty("provider", out var kind) ? kind.GetString() ?? "local_whisper" : "local_whisper";
        return new(
            provider,
            root.TryGetProperty("accessToken", out var token) ? token.GetString() : null,
            root.TryGetProperty("fallbackToLocal", out var fallback) && fallback.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Only errors are checked and the reply body is otherwise ignored. The interview activated
    /// here is the one GetKnowledgeAsync later reads through the sync endpoint.
    /// </summary>
    internal static async Task ActivateInterviewAsync(string id)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "/api/extension/interviews", new { interviewId = id });
        using var response = await Http.SendAsync(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        EnsureSuccess(response, json);
    }

    internal static async Task<DesktopSessionTrackingResult> TrackSessionAsync(string action, string sessionId, string? recognitionProvider = null)
    {
        // clientType is always "desktop" and dialogHistory is always an empty array. action and
        // sessionId are sent exactly as given.
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "/api/session/track", new { action, sessionId, clientType = "desktop", recognitionProvider, dialogHistory = Array.Empty<object>() });
        // This token covers both the send and the body read. When it expires, it throws
        // TaskCanceledException before the 45 second client limit is reached.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        using var response = await Http.SendAsync(request, cancellation.Token);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation.Token));
        // A 402 reply means the balance is used up, and it is thrown as
        // InsufficientMinutesException.
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired) throw new InsufficientMinutesException();
        EnsureSuccess(response, json);
        var root = json.RootElement;
        var balance = root.TryGetProperty("balanceMinutes", out var minutes) && minutes.TryGetInt32(out var balanceMinutes) ? balanceMinutes : 0;
        var billable = root.TryGetProperty("isBillable", out var billing) && billing.ValueKind == JsonValueKind.True;
        var unlimited = root.TryGetProperty("isUnlimited", out var unlimitedValue) && unlimitedValue.ValueKind == JsonValueKind.True;
        // remainingSeconds stays null when absent, unlike balance, which defaults to 0, so a
        // missing value can be told apart from zero.
        int? remainingSeconds = root.TryGetProperty("remainingSeconds", out var seconds) && seconds.TryGetInt32(out var value) ? value : null;
        // The server time comes from "created_at". TryParse uses the current culture, and a
        // missing or unparseable value gives null.
        DateTimeOffset? serverTime = root.TryGetProperty("created_at", out var timestamp) && timestamp.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(timestamp.GetString(), out var parsedTimestamp) ? parsedTimestamp : null;
        return new(balance, billable, unlimited, serverTime, remainingSeconds);
    }

    /// <summary>
    /// Requires an active interview object in the sync reply and throws otherwise. A missing
    /// knowledge_items array gives an empty list. id and title are required, while full_answer and
    /// keywords are optional, and null keywords become "".
    /// </summary>
    internal static async Task<List<DesktopKnowledgeItem>> GetKnowledgeAsync()
    {
        using var response = await AuthorizedGetAsync("/api/extension/sync");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        EnsureSuccess(response, json);
        if (!json.RootElement.TryGetProperty("interview", out var interview) || interview.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Сначала активируйте собеседование в меню «Аккаунт».");
        if (!interview.TryGetProperty("knowledge_items", out var items) || items.ValueKind != JsonValueKind.Array)
            return new List<DesktopKnowledgeItem>();

        return items.EnumerateArray().Select(item => new DesktopKnowledgeItem(
            item.GetProperty("id").GetString() ?? "",
            item.GetProperty("title").GetString() ?? "",
            item.TryGetProperty("full_answer", out var answer) ? answer.GetString() ?? "" : "",
            item.TryGetProperty("keywords", out var keywords) && keywords.ValueKind == JsonValueKind.Array
                ? keywords.EnumerateArray().Select(keyword => keyword.GetString() ?? "").ToList()
                : new List<string>())).ToList();
    }

    /// <summary>
    /// On success the response is returned undisposed, and the caller owns it through using. On
    /// failure it reads the body and disposes the response before throwing, mapping 401 to the
    /// authentication error and other statuses through ReadError.
    /// </summary>
    private static async Task<HttpResponseMessage> AuthorizedGetAsync(string path)
    {
        var response = await Http.SendAsync(CreateAuthorizedRequest(HttpMethod.Get, path));
        if (response.IsSuccessStatusCode) return response;

        var body = await response.Content.ReadAsStringAsync();
        int status = (int)response.StatusCode;
        response.Dispose();
        if (status == 401) throw CreateAuthenticationException();
        throw new InvalidOperationException(ReadError(body, status));
    }

    /// <summary>
    /// Reads the key fresh on every call and sets it as a bearer header. The caller must dispose
    /// the returned request.
    /// </summary>
    private static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path, object? body = null)
    {
        var token = ReadToken();
        if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Подключите аккаунт через код с сайта.");
        var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// Checks run in order: 401, then 402, then any other non-2xx status, which uses the server's
    /// error text or a generic message.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, JsonDocument json)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw CreateAuthenticationException();
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired) throw new InsufficientMinutesException();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(json.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "Не удалось загрузить данные аккаунта.");
    }

    private static DesktopAuthenticationException CreateAuthenticationException()
        => new("Подключение к аккаунту истекло или было отозвано. Нажмите «Войти» и подключите приложение новым кодом.");

    /// <summary>
    /// Uses the server's error text when the body is JSON with a non-empty string "error", except
    /// that a 401 gets a fixed reconnect message. Non-JSON bodies such as HTML pages fall through.
    /// Status 404 or 503 then gets an "unavailable" message, and any other status, for example 500,
    /// gets a generic message that includes the code.
    /// </summary>
    private static string ReadError(string text, int status)
    {
        try
        {
            using var json = JsonDocument.Parse(text);
            if (json.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
                return status == 401 ? "Сеанс приложения истёк. Отключите аккаунт и подключите его снова по новому коду." : message;
        }
        catch (JsonException) { }

        return status is 404 or 503
            ? "Сервис аккаунта временно недоступен. Проверьте обновление сайта и попробуйте ещё раз."
            : $"Не удалось загрузить аккаунт (ошибка сервера {status}). Проверьте подключение к интернету.";
    }
}
