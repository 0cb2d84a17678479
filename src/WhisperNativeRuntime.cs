/*
 * Copies each embedded resource with the fixed prefix into runtimes/win-x64 under the app base
 * folder while holding a named mutex. Each file is written to a .new copy, then moved over the
 * destination, so the final name never holds a half-written file.
 */
using System.Reflection;

namespace DraneLia.Desktop;

internal static class WhisperNativeRuntime
{
    private const string ResourcePrefix = "DraneLia.WhisperNative.";
    private static readonly string RuntimeDirectory = Path.Combine(
        AppContext.BaseDirectory,
        "runtimes",
        "win-x64");

    internal static void EnsureInstalled()
    {
        using var mutex = new Mutex(false, @"Local\DraneLia.WhisperRuntimeFiles");
        // Local\ limits the mutex to the current Windows session; waiting stops after 30 seconds.
        if (!mutex.WaitOne(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("Не удалось подготовить локальный движок распознавания.");

        try
        {
            var resources = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                .ToArray();
            // Fewer than four prefixed resources aborts before anything is written.
            if (resources.Length < 4)
                throw new FileNotFoundException("В установщике отсутствуют файлы локального движка распознавания.");

            Directory.CreateDirectory(RuntimeDirectory);
            foreach (var resource in resources)
            {
                // The prefix followed by a.dll yields runtimes/win-x64/a.dll.
                var relativePath = resource[ResourcePrefix.Length..];
                var destination = Path.Combine(RuntimeDirectory, relativePath);
                // Files over 10,000 bytes are kept; smaller ones are rewritten.
                if (File.Exists(destination) && new FileInfo(destination).Length > 10_000)
                    continue;

                using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                    ?? throw new FileNotFoundException($"Не удалось прочитать файл движка {relativePath}.");
                var temporary = destination + ".new";
                using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                File.Move(temporary, destination, overwrite: true);
            }
        }
        finally
        {
            // Released even when extraction throws.
            mutex.ReleaseMutex();
        }
    }
}
