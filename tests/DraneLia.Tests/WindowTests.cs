/*
 * Jobs 1, 2, 11 and 12: the installer, the overlay's layout, the settings dialog, the interface
 * language and window handling.
 */
using System.Reflection;
using DraneLia.Desktop;

namespace DraneLia.Tests;

public sealed class WindowTests : TestBase
{
    [Fact]
    public void InstallCopiesTheFolderAndMakesTheShortcutOnlyWhenTicked()
    {
        // A unique temporary folder so runs do not collide; the nested runtimes file checks that
        // subfolders are copied.
        var source = Path.Combine(Path.GetTempPath(), "dranelia-source-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(source, "runtimes"));
        File.WriteAllText(Path.Combine(source, "DraneLia.exe"), "exe");
        File.WriteAllText(Path.Combine(source, "runtimes", "native.so"), "native");
        // The shortcut is a .url file on the real desktop; deleting it first makes the existence
        // checks meaningful.
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DraneLia.url");
        File.Delete(shortcut);
        OnUiThread(() =>
        {
            using (var unticked = new InstallProgressForm())
            {
                Get<CheckBox>(unticked, "desktopShortcut").Checked = false;
                // Installing with the box unticked must leave no shortcut.
                Program.Install(unticked, source);
            }
            Assert.False(File.Exists(shortcut));

            // A fresh installer with the checkbox left at its default; the asserts below expect
            // the shortcut this time.
            using var installer = new InstallProgressForm();
            var executable = Program.Install(installer, source);
            Assert.Equal(Path.Combine(Program.InstallDirectory, "DraneLia.exe"), executable);
            Assert.Equal("native", File.ReadAllText(Path.Combine(Program.InstallDirectory, "runtimes", "native.so")));
            // The shortcut holds the executable's file URI on its URL= line.
            Assert.Contains("URL=" + new Uri(executable).AbsoluteUri, File.ReadAllText(shortcut));
            Assert.Equal("Запускаю DraneLia…", Get<Label>(installer, "status").Text);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void SectionsDoNotOverlapAtDefaultSizeAfterResizeAndInFocusMode()
    {
        WithOverlay(form =>
        {
            // Checks that no two visible siblings overlap in each of five groups: the main
            // sections, the header, the call status row, the question row and the answer card.
            void CheckLayout()
            {
                var root = Get<Panel>(form, "_mainRoot");
                AssertApart(root.Controls.Cast<Control>());
                var header = Get<Button>(form, "_accountButton").Parent!.Controls.Cast<Control>();
                // In the header only buttons and the title label are checked.
                AssertApart(header.Where(control => control is Button || control.Text == "DraneLia"));
                AssertApart(Get<Label>(form, "_callStatus").Parent!.Controls.Cast<Control>());
                // Panels 8 px or less in either dimension are left out of the check.
                AssertApart(Get<RichTextBox>(form, "_question").Parent!.Controls.Cast<Control>().Where(control => control is not Panel { Height: <= 8 } and not Panel { Width: <= 8 }));
                AssertApart(Get<Panel>(form, "_answerCard").Controls.Cast<Control>());
            }
            CheckLayout();
            form.Size = new Size(900, 720);
            // DoEvents processes the pending layout messages before the second check.
            Application.DoEvents();
            CheckLayout();
            Assert.True(Get<Panel>(form, "_answerCard").Width > 800);

            // Focus mode hides the header and the question and makes the answer card fill its
            // parent's client area; toggling again restores the 900 × 720 size and shows the
            // question.
            Call(form, "ToggleHintFocusMode");
            Assert.False(Get<Button>(form, "_accountButton").Parent!.Visible);
            var card = Get<Panel>(form, "_answerCard");
            Assert.Equal(card.Parent!.ClientSize, card.Size);
            Assert.False(Get<RichTextBox>(form, "_question").Visible);
            Call(form, "ToggleHintFocusMode");
            Assert.Equal(new Size(900, 720), form.Size);
            Assert.True(Get<RichTextBox>(form, "_question").Visible);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Compares every pair twice, once in each order; Bounds are relative to the parent, so the
    /// controls passed in must share one parent.
    /// </summary>
    private static void AssertApart(IEnumerable<Control> controls)
    {
        // Hidden and zero-sized controls are ignored.
        var shown = controls.Where(control => control.Visible && control.Width > 0 && control.Height > 0).ToList();
        foreach (var first in shown)
            foreach (var second in shown.Where(other => other != first))
                Assert.False(first.Bounds.IntersectsWith(second.Bounds), $"{first.Text}/{first.GetType().Name} {first.Bounds} overlaps {second.Text}/{second.GetType().Name} {second.Bounds}");
    }

    [Fact]
    public void SettingsSavedByTheDialogAreThereForTheNextStart()
    {
        // The first overlay saves settings through the dialog; the second, built afterwards, must
        // load them from settings.json, which is deleted only before the test.
        WithOverlay(async form =>
        {
            var saved = OnDialog("Настройки", dialog =>
            {
                var opacity = All(dialog).OfType<TrackBar>().Single();
                opacity.Value = 70;
                // Setting Value from code does not raise Scroll, so OnScroll is called by
                // reflection to apply the change.
                Call(opacity, "OnScroll", EventArgs.Empty);
                var boxes = All(dialog).OfType<CheckBox>().ToList();
                boxes[0].Checked = false;
                boxes[2].Checked = false;
                boxes[3].Checked = true;
                var pickers = All(dialog).OfType<ComboBox>().ToList();
                pickers[0].SelectedIndex = 1;
                pickers[1].SelectedIndex = 2;
                pickers[2].SelectedIndex = 0;
                pickers[3].SelectedIndex = 2;
                pickers[4].SelectedIndex = 1;
                // The hotkey key is chosen by item value rather than by index.
                pickers[5].SelectedItem = "K";
                All(dialog).OfType<Button>().Single(button => button.DialogResult == DialogResult.OK).PerformClick();
            });
            Call(form, "ShowSettings");
            await saved;
        });
        WithOverlay(form =>
        {
            Assert.Equal(0.7, form.Opacity, 2);
            Assert.False(Get<bool>(form, "_minimizeToTray"));
            Assert.False(form.TopMost);
            Assert.True((bool)Call(form, "StartupEnabled")!);
            Assert.Equal(("uk", "en", "ru", "ru"), (Get<string>(form, "_uiLanguage"), Get<string>(form, "_outputLanguage"), Get<string>(form, "_translationLanguage"), Get<string>(form, "_recognitionLanguage")));
            // Modifier value 3 is the Win32 hotkey flags Alt (1) plus Control (2), which matches
            // the label's Ctrl + Alt + K.
            Assert.Equal((3u, Keys.K), (Get<uint>(form, "_hideHotkeyModifiers"), Get<Keys>(form, "_hideHotkeyKey")));
            Assert.Equal("Ctrl + Alt + K · сховати", Get<Label>(form, "_shortcutLabel").Text);
            Assert.Equal("EN", Get<Button>(form, "_promptLanguageButton").Text);
            // Turns startup off again, so the state set by the dialog does not outlast the test.
            Call(form, "SetStartup", false);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void InterfaceLanguageRelabelsWindowAndTrayMenuBothWays()
    {
        WithOverlay(form =>
        {
            var capture = Get<Button>(form, "_captureButton");
            var tray = Get<NotifyIcon>(form, "_trayIcon").ContextMenuStrip!;
            foreach (var (language, start, answers, exit, heading) in new[]
            {
                ("en", "Start recognition", "Answers", "Exit", "INTERVIEWER'S QUESTION"),
                ("uk", "Почати розпізнавання", "База", "Вихід", "ПИТАННЯ ІНТЕРВ'ЮЕРА"),
                ("ru", "Начать распознавание", "База", "Выход", "ВОПРОС ИНТЕРВЬЮЕРА")
            })
            {
                // For each language the field is set and the labels are reapplied from the main
                // root down; the third tray item is the exit item.
                Set(form, "_uiLanguage", language);
                Call(form, "ApplyUiLanguage", Get<Panel>(form, "_mainRoot"));
                Assert.Equal(start, capture.Text);
                Assert.Equal(answers, Get<Button>(form, "_knowledgeButton").Text);
                Assert.Equal(exit, tray.Items[2].Text);
                // The heading can be anywhere, since All walks every nested control.
                Assert.Contains(All(form), control => control.Text == heading);
            }
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void HotkeyTrayMinimiseEdgeResizeAndExitHandleTheWindow()
    {
        WithOverlay(form =>
        {
            // Messages are fed straight into WndProc by reflection, without going through the real
            // message queue.
            var wndProc = typeof(OverlayForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
            void Send(int message, int wParam = 0) => wndProc.Invoke(form, [Message.Create(form.Handle, message, (IntPtr)wParam, IntPtr.Zero)]);
            // HotKeyId is a constant, so its value is read with GetRawConstantValue.
            var hotKeyId = (int)typeof(OverlayForm).GetField("HotKeyId", BindingFlags.Static | BindingFlags.NonPublic)!.GetRawConstantValue()!;
            // 0x312 is WM_HOTKEY; each one toggles the window between hidden and shown.
            Send(0x312, hotKeyId);
            Assert.False(form.Visible);
            Send(0x312, hotKeyId);
            Assert.True(form.Visible);

            Call(form, "MinimizeWindow");
            Assert.False(form.Visible);
            Call(form, "RestoreFromTray");
            Assert.True(form.Visible);
            // With minimise-to-tray off, minimising leaves the window visible.
            Set(form, "_minimizeToTray", false);
            Call(form, "MinimizeWindow");
            Assert.True(form.Visible);
            Call(form, "RestoreFromTray");

            form.Location = new Point(100, 100);
            var width = form.Width;
            // The messages carry no coordinates, so the drag follows the real cursor: it presses 3
            // px inside the right edge (0x201 button down), moves 40 px to the right (0x200 move)
            // and releases (0x202 button up), so the width grows by exactly 40.
            Cursor.Position = new Point(form.Right - 3, form.Top + 200);
            Send(0x201);
            Cursor.Position = new Point(form.Right + 37, form.Top + 200);
            Send(0x200);
            Send(0x202);
            Assert.Equal(width + 40, form.Width);

            // The third tray item is exit; it disposes the form, so WithOverlay's cleanup finds it
            // disposed and skips closing it.
            Get<NotifyIcon>(form, "_trayIcon").ContextMenuStrip!.Items[2].PerformClick();
            Assert.True(form.IsDisposed);
            return Task.CompletedTask;
        });
    }
}
