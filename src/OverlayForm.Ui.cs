/*
 * The interface language. The code writes its texts in Russian; Ui shows a Russian source text in
 * the chosen interface language (ru, uk or en), and ApplyUiLanguage does the same for every
 * control and menu item under a root. A text that starts with a known phrase followed by ": " keeps
 * its tail, so "Осталось: 09:55" becomes "Remaining: 09:55".
 */
namespace DraneLia.Desktop;

internal sealed partial class OverlayForm
{
    private static readonly Dictionary<string, (string En, string Uk)> UiTexts = new()
    {
        ["Автоопределение"] = ("Auto-detect", "Автовизначення"),
        ["Аккаунт"] = ("Account", "Акаунт"),
        ["Аккаунт подключён"] = ("Account connected", "Акаунт підключено"),
        ["Аккаунт подключён · приложение готово к звонку"] = ("Account connected · ready for the call", "Акаунт підключено · застосунок готовий до дзвінка"),
        ["Активировать"] = ("Activate", "Активувати"),
        ["Активно"] = ("Active", "Активно"),
        ["База"] = ("Answers", "База"),
        ["База ответов"] = ("Answer base", "База відповідей"),
        ["Безлимитный доступ"] = ("Unlimited access", "Безлімітний доступ"),
        ["Вернуть основное окно"] = ("Back to the main window", "Повернути основне вікно"),
        ["Включить технический режим интервью"] = ("Turn on technical interview mode", "Увімкнути технічний режим інтерв'ю"),
        ["Войти"] = ("Sign in", "Увійти"),
        ["ВОПРОС ИНТЕРВЬЮЕРА"] = ("INTERVIEWER'S QUESTION", "ПИТАННЯ ІНТЕРВ'ЮЕРА"),
        ["Выбрать язык"] = ("Choose language", "Вибрати мову"),
        ["Выход"] = ("Exit", "Вихід"),
        ["Горячая клавиша сворачивания в трей"] = ("Hotkey to hide to tray", "Гаряча клавіша згортання в трей"),
        ["Готово к звонку · приложение"] = ("Ready for the call · app", "Готово до дзвінка · застосунок"),
        ["Готовлю подсказку…"] = ("Preparing a hint…", "Готую підказку…"),
        ["Закрыть"] = ("Close", "Закрити"),
        ["Запускается захват звука"] = ("Audio capture is starting", "Запускається захоплення звуку"),
        ["Запускать вместе с Windows"] = ("Start with Windows", "Запускати разом з Windows"),
        ["Запуск…"] = ("Starting…", "Запуск…"),
        ["Захватить звук"] = ("Capture audio", "Захопити звук"),
        ["Исключать окно из системного захвата экрана"] = ("Exclude the window from screen capture", "Виключати вікно із системного захоплення екрана"),
        ["История фраз"] = ("Phrase history", "Історія фраз"),
        ["Когда начнётся звонок, здесь появится вопрос собеседника."] = ("When the call starts, the interviewer's question will appear here.", "Коли почнеться дзвінок, тут з'явиться питання співрозмовника."),
        ["Минуты закончились"] = ("Out of minutes", "Хвилини закінчилися"),
        ["На балансе не осталось минут. Пополните баланс в кабинете на сайте и начните распознавание снова."] = ("There are no minutes left. Top up your balance on the website and start recognition again.", "На балансі не залишилося хвилин. Поповніть баланс у кабінеті на сайті та почніть розпізнавання знову."),
        ["Настройки"] = ("Settings", "Налаштування"),
        ["Начать распознавание"] = ("Start recognition", "Почати розпізнавання"),
        ["Не удалось загрузить аккаунт"] = ("Could not load the account", "Не вдалося завантажити акаунт"),
        ["Не удалось загрузить базу ответов"] = ("Could not load the answer base", "Не вдалося завантажити базу відповідей"),
        ["Не удалось начать захват"] = ("Could not start capture", "Не вдалося почати захоплення"),
        ["Не удалось подключить аккаунт"] = ("Could not connect the account", "Не вдалося підключити акаунт"),
        ["Не удалось обновить баланс"] = ("Could not update the balance", "Не вдалося оновити баланс"),
        ["Не удалось остановить захват"] = ("Could not stop capture", "Не вдалося зупинити захоплення"),
        ["Не удалось перевести вопрос"] = ("Could not translate the question", "Не вдалося перекласти питання"),
        ["Не удалось получить подсказку"] = ("Could not get a hint", "Не вдалося отримати підказку"),
        ["Нужно подключить аккаунт"] = ("Connect your account", "Потрібно підключити акаунт"),
        ["Ожидание перевода…"] = ("Waiting for the translation…", "Очікування перекладу…"),
        ["Осталось"] = ("Remaining", "Залишилося"),
        ["Останавливаю захват звука…"] = ("Stopping audio capture…", "Зупиняю захоплення звуку…"),
        ["Остановить распознавание"] = ("Stop recognition", "Зупинити розпізнавання"),
        ["Отключить аккаунт"] = ("Disconnect account", "Відключити акаунт"),
        ["Открыть страницу подключения ↗"] = ("Open the connection page ↗", "Відкрити сторінку підключення ↗"),
        ["Ответ из базы"] = ("Answer from your base", "Відповідь із бази"),
        ["Перевожу вопрос…"] = ("Translating the question…", "Перекладаю питання…"),
        ["ПЛАВАЮЩИЕ AI-ПОДСКАЗКИ"] = ("FLOATING AI HINTS", "ПЛАВАЮЧІ AI-ПІДКАЗКИ"),
        ["Поверх всех окон"] = ("Always on top", "Поверх усіх вікон"),
        ["Подключение аккаунта"] = ("Connect account", "Підключення акаунта"),
        ["Подключить"] = ("Connect", "Підключити"),
        ["Подсказка готова"] = ("Hint ready", "Підказка готова"),
        ["Подсказка для этой фразы ещё не сохранена."] = ("No hint has been saved for this phrase yet.", "Підказку для цієї фрази ще не збережено."),
        ["ПОДСКАЗКА ПО ВАШЕМУ ОПЫТУ"] = ("HINT FROM YOUR EXPERIENCE", "ПІДКАЗКА З ВАШОГО ДОСВІДУ"),
        ["Подсказки из поддерживаемого видеозвонка появятся здесь."] = ("Hints from a supported video call will appear here.", "Підказки з підтримуваного відеодзвінка з'являться тут."),
        ["Показать DraneLia"] = ("Show DraneLia", "Показати DraneLia"),
        ["Показать перевод вопроса"] = ("Show question translation", "Показати переклад питання"),
        ["Пока нет сохранённых фраз"] = ("No saved phrases yet", "Поки немає збережених фраз"),
        ["При сворачивании отправлять окно в трей"] = ("Minimise the window to the tray", "Під час згортання відправляти вікно в трей"),
        ["Прозрачность"] = ("Opacity", "Прозорість"),
        ["Развернуть только подсказку"] = ("Show only the hint", "Розгорнути лише підказку"),
        ["Раскрыть подсказку подробнее"] = ("Expand the hint", "Розкрити підказку докладніше"),
        ["Раскрываю подсказку…"] = ("Expanding the hint…", "Розкриваю підказку…"),
        ["Распознаю вопрос в реальном времени…"] = ("Recognising the question live…", "Розпізнаю питання в реальному часі…"),
        ["Речь распознана · готовлю подсказку…"] = ("Speech recognised · preparing a hint…", "Мову розпізнано · готую підказку…"),
        ["Системный звук"] = ("System audio", "Системний звук"),
        ["Скрыть перевод вопроса"] = ("Hide question translation", "Сховати переклад питання"),
        ["Слушаю системный вывод · звук звонка"] = ("Listening to system output · call audio", "Слухаю системний вивід · звук дзвінка"),
        ["Сначала подключите аккаунт через одноразовый код."] = ("Connect your account with a one-time code first.", "Спершу підключіть акаунт через одноразовий код."),
        ["Собеседования"] = ("Interviews", "Співбесіди"),
        ["Создайте одноразовый код в кабинете, затем введите его здесь."] = ("Create a one-time code in your dashboard, then enter it here.", "Створіть одноразовий код у кабінеті, потім введіть його тут."),
        ["Сохранить"] = ("Save", "Зберегти"),
        ["Тех. режим"] = ("Tech mode", "Тех. режим"),
        ["Технический режим включён"] = ("Technical mode is on", "Технічний режим увімкнено"),
        ["Язык интерфейса"] = ("Interface language", "Мова інтерфейсу"),
        ["Язык перевода вопроса"] = ("Question translation language", "Мова перекладу питання"),
        ["Язык подсказок"] = ("Hint language", "Мова підказок"),
        ["Язык распознавания"] = ("Recognition language", "Мова розпізнавання"),
        ["∞ минут · безлимитный план"] = ("∞ minutes · unlimited plan", "∞ хвилин · безлімітний план"),
        ["◉  Исключение из захвата отключено в настройках"] = ("◉  Capture exclusion is off in the settings", "◉  Виключення із захоплення вимкнено в налаштуваннях"),
        ["◉  Окно исключено из системного захвата"] = ("◉  The window is excluded from screen capture", "◉  Вікно виключено із системного захоплення"),
        ["◉  Проверка защиты демонстрации…"] = ("◉  Checking screen-share protection…", "◉  Перевірка захисту демонстрації…"),
        ["◉  Для защиты нужен Windows 10 версии 2004 или новее"] = ("◉  Protection needs Windows 10 version 2004 or later", "◉  Для захисту потрібна Windows 10 версії 2004 або новіша"),
        ["◉  Системная защита захвата недоступна"] = ("◉  System capture protection is unavailable", "◉  Системний захист захоплення недоступний"),
    };

    /// <summary>
    /// The Russian source text in the interface language; an unknown text is returned as it is.
    /// </summary>
    private string Ui(string text)
    {
        if (UiTexts.TryGetValue(text, out var translated))
            return _uiLanguage switch { "en" => translated.En, "uk" => translated.Uk, _ => text };
        var colon = text.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0 && UiTexts.ContainsKey(text[..colon]) ? Ui(text[..colon]) + text[colon..] : text;
    }

    /// <summary>
    /// The Russian source of a text shown in any of the three languages.
    /// </summary>
    private static string SourceOf(string text)
    {
        foreach (var pair in UiTexts)
            if (pair.Value.En == text || pair.Value.Uk == text) return pair.Key;
        var colon = text.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0 && SourceOf(text[..colon]) is var head && head != text[..colon] ? head + text[colon..] : text;
    }

    /// <summary>
    /// Shows root and every control, accessible name and menu item under it in the interface
    /// language. _uiSourceTexts keeps each control's source text; a text that the code changed
    /// since is looked up again.
    /// </summary>
    private void ApplyUiLanguage(Control root)
    {
        if (!string.IsNullOrEmpty(root.Text) && root != this)
        {
            if (!_uiSourceTexts.TryGetValue(root, out var source) || SourceOf(root.Text) != source && root.Text != source)
                _uiSourceTexts[root] = source = SourceOf(root.Text);
            root.Text = Ui(source);
        }
        if (!string.IsNullOrEmpty(root.AccessibleName))
            root.AccessibleName = Ui(SourceOf(root.AccessibleName));
        if (root is ToolStrip strip)
            foreach (ToolStripItem item in strip.Items) item.Text = Ui(SourceOf(item.Text));
        foreach (Control child in root.Controls) ApplyUiLanguage(child);
        if (root == _mainRoot && _trayIcon?.ContextMenuStrip is { } tray) ApplyUiLanguage(tray);
    }
}
