/*
 * Test helpers: a WinForms UI thread with its message loop for each test, access to the overlay's
 * private members, answers to modal dialogs, and the account's web service played by the test's
 * own HttpListener on 127.0.0.1 (DRANELIA_API_URL points the app at it).
 */
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using DraneLia.Desktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneLia.Tests;

/// <summary>
/// Base for every test class: xUnit builds a new instance per test, so this constructor wipes state
/// that all tests share before each one runs, and the assembly attribute keeps tests from running
/// in parallel over that shared state.
/// </summary>
public abstract class TestBase
{
    /// <summary>
    /// Folder under local application data that holds settings.json; the constructor deletes that
    /// file so no test sees settings saved by an earlier one.
    /// </summary>
    internal static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneLia");

    /// <summary>
    /// The first access runs FakeService's static initializer, which opens the listener and sets
    /// the environment variables before any test code uses them.
    /// </summary>
    internal static FakeService Service => FakeService.Instance;

    protected TestBase()
    {
        // Clears every route and the request log, so until a test adds routes, every path answers
        // 404.
        Service.Reset();
        DesktopApiClient.ClearToken();
        File.Delete(Path.Combine(DataFolder, "settings.json"));
    }

    /// <summary>
    /// The token route must be in place before pairing starts, since the pairing request goes to
    /// the fake service.
    /// </summary>
    internal static async Task PairAsync()
    {
        Service.Json("/api/extension/token", 200, "{\"token\":\"key-1\"}");
        await DesktopApiClient.PairAsync("ABC123");
    }

    /// <summary>
    /// One STA thread with a WinForms message loop serves every test, as the program's one UI
    /// thread does; awaits inside a test come back to it.
    /// </summary>
    private static readonly Control UiThread = StartUiThread();

    /// <summary>
    /// Creates the marshalling control on the new thread, so the control's window handle belongs to
    /// that thread and BeginInvoke on it runs code there.
    /// </summary>
    private static Control StartUiThread()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // CreateControl plus reading Handle forces the window handle to exist now; BeginInvoke
            // on a control without a handle throws.
            marshal = new Control();
            marshal.CreateControl();
            _ = marshal.Handle;
            // Signals only after the handle exists, so the caller never gets a control it cannot
            // marshal to.
            ready.Set();
            // Application.Run with no form pumps messages until the process ends; IsBackground
            // lets the test process exit without stopping this loop.
            Application.Run();
        }) { IsBackground = true };
        // WinForms controls and dialogs need a single-threaded apartment, and that must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the lambda has assigned marshal, which makes the null-forgiving
        // return below hold.
        ready.Wait();
        return marshal!;
    }

    /// <summary>
    /// Runs body on the UI thread and rethrows what it threw.
    /// </summary>
    internal static void OnUiThread(Func<Task> body)
    {
        // Carries completion or failure from the UI thread back to the blocked test thread.
        var done = new TaskCompletionSource<bool>();
        // The async lambda runs as an async void Action; catching inside it sends exceptions into
        // done instead of letting them escape into the message loop, and each await resumes on the
        // UI thread through its WinForms synchronization context.
        UiThread.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.TrySetResult(true); }
            catch (Exception exception) { done.TrySetException(exception); }
        }));
        // Only the test thread blocks here, never the UI thread, so the UI thread can still
        // process the messages that body's awaits rely on; after 60 s the test fails instead of
        // hanging.
        if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("The UI test did not finish.");
        // GetResult rethrows body's own exception, not an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// A shown overlay for body; closed afterwards without stopping any capture.
    /// </summary>
    internal static void WithOverlay(Func<OverlayForm, Task> body) => OnUiThread(async () =>
    {
        // A new overlay for each test; state that persists across forms comes only through files
        // such as settings.json.
        var form = new OverlayForm();
        form.Show();
        try { await body(form); }
        finally
        {
            // body may already have disposed the form (the tray Exit test does), so cleanup runs
            // only for a live form.
            if (!form.IsDisposed)
            {
                // Close runs only after the private _allowClose flag is set true.
                Set(form, "_allowClose", true);
                form.Close();
                form.Dispose();
            }
        }
    });

    /// <summary>
    /// GetField on the runtime type with NonPublic does not find private fields declared in base
    /// classes; a wrong name fails at the null-forgiving access.
    /// </summary>
    internal static T Get<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    internal static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>
    /// Finds private instance or static methods, but not public ones; a name with several overloads
    /// makes GetMethod throw AmbiguousMatchException.
    /// </summary>
    internal static object? Call(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!;
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException!).Throw(); throw; }
    }

    /// <summary>
    /// Meant for methods returning Task; a void method gives null here, so the test awaits null.
    /// </summary>
    internal static Task CallAsync(object target, string name, params object?[] args) => (Task)Call(target, name, args)!;

    /// <summary>
    /// When a dialog whose title is (or translates) title opens, act gets it; act closes it.
    /// Returns a task that ends after act ran.
    /// </summary>
    private static readonly MethodInfo SourceOf = typeof(OverlayForm).GetMethod("SourceOf", BindingFlags.Static | BindingFlags.NonPublic)!;

    /// <summary>
    /// Must be called on the UI thread before the call that opens the dialog; the WinForms timer
    /// keeps ticking inside a modal dialog's nested message loop, so it finds the dialog while the
    /// opening call is still blocked, and the test awaits the task only after that call returns.
    /// </summary>
    internal static Task OnDialog(string title, Action<Form> act)
    {
        var done = new TaskCompletionSource<bool>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Matches a visible form that is not the overlay and whose Text equals title, or whose
            // Text run through OverlayForm's private static SourceOf equals title.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && form is not OverlayForm
                && (form.Text == title || (string)SourceOf.Invoke(null, [form.Text]) == title));
            if (dialog is null) return;
            // Disposed before act runs, so one dialog is acted on only once and no further ticks
            // fire.
            timer.Dispose();
            try { act(dialog); done.TrySetResult(true); }
            catch (Exception exception) { done.TrySetException(exception); dialog.Close(); }
        };
        timer.Start();
        return done.Task;
    }

    /// <summary>
    /// Searches depth-first; First throws if nothing matches.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    /// <summary>
    /// Lazily lists each child followed by its descendants, reading the controls present at the
    /// time of enumeration.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Awaiting between checks lets the UI thread process messages, so streamed updates arrive
    /// while the condition is polled every 20 ms, up to 8000 ms by default.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int timeoutMs = 8000)
    {
        var started = Environment.TickCount;
        while (!condition())
        {
            // Subtracting two TickCount values stays correct even when the counter wraps, because
            // int subtraction wraps the same way.
            if (Environment.TickCount - started > timeoutMs) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// The web service, answered per path by each test; every request's path and body are kept.
/// </summary>
internal sealed class FakeService
{
    /// <summary>
    /// Created on first access and shared by all tests; Reset clears its routes and request log
    /// between them.
    /// </summary>
    internal static readonly FakeService Instance = new();
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<HttpListenerContext, string, Task>> _routes = new();
    /// <summary>
    /// Guarded by the _routes lock, as the handler tasks write it while test code reads it.
    /// </summary>
    internal readonly List<(string Path, string Body)> Requests = new();
    internal readonly string Address;

    private FakeService()
    {
        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // HttpListener to take.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}";
        // Set inside the test process, where the app code under test runs, so its requests reach
        // this listener.
        Environment.SetEnvironmentVariable("DRANELIA_API_URL", Address);
        // No route is added for the model path, so requests for it get the 404 answer unless a
        // test routes it.
        Environment.SetEnvironmentVariable("DRANELIA_WHISPER_MODEL_URL", Address + "/models/ggml-tiny.bin");
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        // The accept loop runs in the background for the whole test run.
        _ = ServeAsync();
    }

    internal void Reset()
    {
        lock (_routes) { _routes.Clear(); Requests.Clear(); }
    }

    internal void Route(string path, Func<HttpListenerContext, string, Task> answer)
    {
        // A later route for the same path replaces the earlier one; answer receives the request
        // body that was already read.
        lock (_routes) _routes[path] = answer;
    }

    internal void Json(string path, int status, string json) =>
        Route(path, (context, _) => WriteAsync(context, status, json, "application/json"));

    /// <summary>
    /// Answers with an event stream of the pieces, each after delayMs.
    /// </summary>
    internal void Stream(string path, int delayMs, params string[] pieces) => Route(path, (context, _) => StreamAsync(context, delayMs, pieces));

    /// <summary>
    /// Each piece becomes one event: for "old " the line is data:
    /// {"choices":[{"delta":{"content":"old "}}]} followed by a blank line, and a final data:
    /// [DONE] event ends the stream; with delay 300 and two pieces the last piece goes out after
    /// about 600 ms.
    /// </summary>
    internal static async Task StreamAsync(HttpListenerContext context, int delayMs, params string[] pieces)
    {
        context.Response.ContentType = "text/event-stream";
        // Chunked, since the total length is not known when writing starts.
        context.Response.SendChunked = true;
        var output = context.Response.OutputStream;
        foreach (var piece in pieces)
        {
            await Task.Delay(delayMs);
            var line = Encoding.UTF8.GetBytes("data: " + System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece } } } }) + "\n\n");
            await output.WriteAsync(line, 0, line.Length);
            // Flushes each event so the client receives pieces one by one at the given intervals
            // rather than all at the end.
            await output.FlushAsync();
        }
        var done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
        await output.WriteAsync(done, 0, done.Length);
        context.Response.Close();
    }

    internal string[] Bodies(string path)
    {
        // Returns a snapshot, in arrival order, of the bodies sent to that exact path.
        lock (_routes) return Requests.Where(request => request.Path == path).Select(request => request.Body).ToArray();
    }

    internal static async Task WriteAsync(HttpListenerContext context, int status, string body, string type)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        // The length must be set before anything is written to the output stream.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Each request is served on its own task, so a slowly streaming answer does not hold
            // up the next request.
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(context.Request.InputStream);
                // The body is read fully before routing, so both the request log and the answer
                // get it.
                var body = await reader.ReadToEndAsync();
                // Matching uses the path only; a query string does not change which route answers.
                var path = context.Request.Url!.AbsolutePath;
                Func<HttpListenerContext, string, Task>? answer;
                // Logging and route lookup share one lock with Reset and Route.
                lock (_routes)
                {
                    Requests.Add((path, body));
                    _routes.TryGetValue(path, out answer);
                }
                // A path with no route gets a 404 JSON answer; if an answer throws, the response
                // is aborted so the client sees a broken connection instead of waiting.
                try { await (answer?.Invoke(context, body) ?? WriteAsync(context, 404, "{\"error\":\"нет такого пути\"}", "application/json")); }
                catch (Exception) { context.Response.Abort(); }
            });
        }
    }
}

/// <summary>
/// Flux's listen websocket, played by the test over a plain TCP listener (Mono's HttpListener has
/// no websockets): once the audio received reaches audioBytes it sends the messages, and it closes
/// on CloseStream. DRANELIA_FLUX_URL points the app at it.
/// </summary>
internal sealed class FakeFlux : IDisposable
{
    private readonly System.Net.Sockets.TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Filled in by the background task for tests to assert on once the exchange has happened.
    /// </summary>
    internal string RequestLine = "", Authorization = "";
    internal long AudioBytes;
    internal bool ClosedByClient;

    /// <summary>
    /// Accepts exactly one connection; messages are sent once, in order, when the total binary
    /// payload received reaches audioBytes.
    /// </summary>
    internal FakeFlux(int audioBytes, params string[] messages)
    {
        _listener.Start();
        // Set before the app connects, pointing it at the listener's system-chosen port.
        Environment.SetEnvironmentVariable("DRANELIA_FLUX_URL", $"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/v2/listen");
        _ = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var headers = new List<string>();
            var reader = new StreamReader(stream, Encoding.ASCII);
            // Header lines run until the first empty line, which ends the handshake request.
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) headers.Add(line!);
            RequestLine = headers[0];
            Authorization = headers.FirstOrDefault(header => header.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) ?? "";
            // Substring(18) skips "Sec-WebSocket-Key:", which is 18 characters.
            var key = headers.First(header => header.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Substring(18).Trim();
            using var sha = System.Security.Cryptography.SHA1.Create();
            // The WebSocket handshake accept value: SHA-1 of the client key joined to the
            // protocol's fixed GUID, in Base64.
            var accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            // 0x81 sets the final-fragment bit and the text opcode.
            Frame(stream, 0x81, "{\"type\":\"Connected\"}");
            var sent = false;
            while (true)
            {
                // Client frames are masked: a 2-byte head whose low 7 bits give the length, and
                // the value 126 means a 16-bit big-endian length follows; for example 0xFE then
                // 0x0F 0xA0 gives 4000 bytes.
                var head = Read(stream, 2);
                long length = head[1] & 0x7F;
                if (length == 126)
                {
                    var extended = Read(stream, 2);
                    length = (extended[0] << 8) | extended[1];
                }
                var mask = Read(stream, 4);
                var payload = Read(stream, (int)length);
                // Unmasks in place by XOR with the 4-byte mask, cycling through it.
                for (var index = 0; index < payload.Length; index++) payload[index] ^= mask[index % 4];
                var opcode = head[0] & 0x0F;
                // Only binary frames (opcode 2) count as audio.
                if (opcode == 2) AudioBytes += payload.Length;
                // The sent flag means the messages go out once, the first time the running total
                // reaches the threshold.
                if (opcode == 2 && !sent && AudioBytes >= audioBytes)
                {
                    sent = true;
                    foreach (var message in messages) Frame(stream, 0x81, message);
                }
                // && binds tighter than ||, so this is a text frame containing CloseStream, or a
                // close frame (opcode 8).
                if (opcode == 1 && Encoding.UTF8.GetString(payload).Contains("CloseStream") || opcode == 8)
                {
                    ClosedByClient = true;
                    // A close frame (0x88) with a 2-byte payload holding status 0x03E8, which is
                    // 1000, normal closure.
                    Write(stream, [0x88, 0x02, 0x03, 0xE8]);
                    return;
                }
            }
        });
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so it loops; zero means the peer closed,
    /// and the exception ends the background task.
    /// </summary>
    private static byte[] Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var got = stream.Read(buffer, read, count - read);
            if (got == 0) throw new EndOfStreamException();
            read += got;
        }
        return buffer;
    }

    private static void Write(Stream stream, byte[] bytes)
    {
        // The lock keeps each frame's bytes together when two writes happen at once.
        lock (stream) stream.Write(bytes, 0, bytes.Length);
    }

    private static void Frame(Stream stream, byte first, string text)
    {
        var payload = Encoding.UTF8.GetBytes(text);
        // Server frames are unmasked; lengths under 126 fit in the head byte, otherwise 126 plus a
        // 16-bit big-endian length follows, so a 300-byte text gets 0x81, 126, 0x01, 0x2C.
        var head = payload.Length < 126 ? new[] { first, (byte)payload.Length } : new[] { first, (byte)126, (byte)(payload.Length >> 8), (byte)payload.Length };
        Write(stream, head.Concat(payload).ToArray());
    }

    /// <summary>
    /// Stops listening only; DRANELIA_FLUX_URL stays set until the next FakeFlux replaces it.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
