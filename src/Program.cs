/*
 * Starts the app. A copy run from anywhere but the per-user install folder is the installer: it
 * asks about the desktop shortcut, copies its own folder into the install folder, makes the
 * shortcut, starts the installed copy and ends. The installed copy opens the overlay.
 */
using System.Diagnostics;

namespace DraneLia.Desktop;

internal static class Program
{
    internal static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DraneLia");

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var here = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(here, InstallDirectory, StringComparison.OrdinalIgnoreCase))
        {
            Application.Run(new OverlayForm());
            return;
        }

        using var installer = new InstallProgressForm();
        if (installer.ShowDialog() != DialogResult.OK) return;
        var installed = Install(installer, here);
        Process.Start(new ProcessStartInfo(installed) { WorkingDirectory = InstallDirectory, UseShellExecute = false });
    }

    /// <summary>
    /// Copies every file under source into the install folder, makes the desktop shortcut when it
    /// was asked for, and returns the installed executable's path.
    /// </summary>
    internal static string Install(InstallProgressForm installer, string source)
    {
        installer.BeginInstallation();
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        for (var index = 0; index < files.Length; index++)
        {
            var relative = files[index].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            installer.SetStatus($"Копирую файлы ({index + 1} из {files.Length}): {relative}");
            var destination = Path.Combine(InstallDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(files[index], destination, overwrite: true);
        }
        var executable = Path.Combine(InstallDirectory, Path.GetFileName(typeof(Program).Assembly.Location));
        if (installer.CreateDesktopShortcut)
        {
            installer.SetStatus("Создаю ярлык на рабочем столе…");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // An Internet shortcut to the local file opens the program and needs no COM.
            File.WriteAllText(Path.Combine(desktop, "DraneLia.url"),
                $"[InternetShortcut]\r\nURL={new Uri(executable).AbsoluteUri}\r\nIconFile={executable}\r\nIconIndex=0\r\n");
        }
        installer.SetStatus("Запускаю DraneLia…");
        return executable;
    }
}
