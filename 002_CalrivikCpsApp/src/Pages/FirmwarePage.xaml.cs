/*
 * Updates the radio firmware from a chosen image, picking either the image downloaded in the
 * session feed for the radio's variant or a user's .bin file. The page shows the chosen image's
 * version against the radio's and the changelog of downloaded images. It then writes the image by
 * one of three paths: self-update over the radio's USB link, USB DFU from the bootloader, or the
 * DM-32 programming-cable loader. `chosen` and `chosenName` hold the selection. `Choose` always
 * ends in `Refresh`, and `Refresh` may auto-pick again through `TakeBundled`. The `takingBundled`
 * flag breaks that loop.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;
using Calrivik.Cps.Radio.Dfu;

namespace Calrivik.Cps.App.Pages;

/// <summary>Обновление прошивки: у рации по USB или с ключом в руках.</summary>
public partial class FirmwarePage : UserControl, IPage
{
    /// <summary>
    /// Owner of every dialog, the busy overlay and the status line used below.
    /// </summary>
    private readonly MainWindow window;

    /// <summary>Выбранный образ прошивки.</summary>
    private FirmwareImage? chosen;

    /// <summary>
    /// Marker put in `chosenName` for images from the feed. Equality with this string is the only
    /// test for a downloaded image, so user files and an empty name count as not downloaded.
    /// </summary>
    private const string BundledName = "с сайта radio-firmware.example";

    // Идёт выбор скачанного образа: не даёт Refresh запустить его ещё раз.
    private bool takingBundled;

    /// <summary>Модели в списке: (название, вариант прошивки).</summary>
    private static readonly (string Name, string Variant)[] Models =
    [
        ("MD-UV380, RT3S, MD-UV390 5 Вт", FirmwareVariant.Uv380),
        ("MD-UV390 Plus 10 Вт", FirmwareVariant.Uv390Plus10W),
        ("Baofeng DM-1701, Retevis RT84", FirmwareVariant.Dm1701),
        ("TYT MD-380, пока только FM", FirmwareVariant.Md380),
        ("TYT MD-9600, RT90: плата V4A или V5", FirmwareVariant.Md9600V5),
        ("TYT MD-9600: плата V4", FirmwareVariant.Md9600V4),
        ("TYT MD-9600: плата V2-V3", FirmwareVariant.Md9600V2),
        ("TYT MD-9600: плата V1", FirmwareVariant.Md9600V1),
        ("Baofeng DM-32UV", FirmwareVariant.Dm32),
    ];

    /// <summary>
    /// Appended to the first-install text and to the bootloader confirmation for every MD-9600
    /// variant, because no board revision can be detected over USB.
    /// </summary>
    private const string Md9600Boards = "Плату по USB загрузчик не называет, её видно по версии заводской прошивки в меню рации: 0x.xx - плата V1-V3, 1x.xx - V4, 2x.xx - V4A или V5. Прошивка для чужой платы рацию не испортит, просто рация не будет принимать и передавать: тогда поставьте сборку для другой платы. На ранних платах с надписью V2 бывает нужна сборка V1.";

    /// <summary>Как перевести рацию этого варианта в загрузчик.</summary>
    public static string BootloaderHow(string variant) =>
        FirmwareVariant.IsMd9600(variant)
            ? "Отключите от рации питание 12 В (кнопки выключения мало), зажмите P1 и оранжевую кнопку и, не отпуская их, подайте питание: экран останется тёмным, подсветка замигает."
            : FirmwareVariant.IsDm32(variant)
                ? "Выключите рацию, зажмите PTT и верхнюю боковую кнопку и, не отпуская их, включите: загорится зелёный светодиод, экран останется тёмным."
                : "Выключите рацию, зажмите PTT и верхнюю боковую кнопку и, не отпуская их, включите: экран останется тёмным, светодиод замигает красным и зелёным.";

    /// <summary>
    /// Rebuilds the first-install help for the model selected in the list, so it is called from the
    /// constructor and on every list change.
    /// </summary>
    private void ShowFirstInstallText()
    {
        string model = SelectedModel();
        if (FirmwareVariant.IsDm32(model))
        {
            // The instruction is spliced mid-sentence, so its leading verb is lowercased by
            // literal text replacement. If the `BootloaderHow` wording changes, the `Replace`
            // matches nothing and the capital stays.
            FirstInstallText.Text = "Рация подключается кабелем программирования. Нажмите «Прошить из загрузчика», потом "
                + BootloaderHow(model).Replace("Выключите", "выключите")
                + " Программа ждёт рацию две минуты и пишет прошивку сама, калибровку и заводские данные во флешке рации она не трогает. Перепрошивка DM-32 всегда идёт так, из загрузчика.";
            return;
        }
        FirstInstallText.Text =
            "Для рации с заводской прошивкой TYT или с OpenGD77. "
            + BootloaderHow(model)
            + " Подключите кабель и нажмите «Прошить из загрузчика»: программа сама поставит драйвер, если его нет, и спросит модель у рации."
            + (FirmwareVariant.IsMd9600(model) ? " " + Md9600Boards : "");
    }

    /// <summary>
    /// Controls exist only after `InitializeComponent`, so the list and text are filled after it.
    /// </summary>
    public FirmwarePage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        ModelBox.ItemsSource = Models.Select(m => m.Name).ToList();
        // Selecting index 0 raises `OnModelChanged`. The page is not loaded yet, so that handler
        // only redraws text, and the text is drawn explicitly here as well.
        ModelBox.SelectedIndex = 0;
        ShowFirstInstallText();
        // A downloaded image for the current model is preselected when one exists. `BundledPath`
        // is re-evaluated each time from the session.
        BundledButton.IsEnabled = BundledPath() is not null;
        if (BundledPath() is not null) OnBundled(this, new RoutedEventArgs());
    }

    /// <summary>Путь к скачанному образу для модели рации, а без рации для модели, выбранной в списке.</summary>
    private string? BundledPath()
    {
        // Without a feed there is nothing downloaded, so null disables the downloaded-image
        // button.
        Feed? feed = Session.Current.Feed;
        if (feed is null) return null;
        // A connected radio's reported version decides the variant. The list selection is used
        // only while no radio is known.
        string variant = Session.Current.Radio is not null
            ? FirmwareVariant.Of(Session.Current.Radio.Version) : SelectedModel();
        return FirmwareFeed.ImageFor(feed, variant);
    }

    /// <summary>
    /// Empty while nothing is chosen. Otherwise it holds `BundledName` or the picked file's name,
    /// shown in `NewLine` and in confirmations.
    /// </summary>
    string chosenName = "";

    /// <summary>
    /// Re-syncs the page with the session: radio version lines, automatic choice of the downloaded
    /// image, list selection, comparison text, button states and changelog.
    /// </summary>
    public void Refresh()
    {
        if (Session.Current.Radio is { } radio)
        {
            // A build stamp of at least eight characters is reordered by slices, for example
            // "abcdefgh" becomes "gh.ef.abcd". A shorter stamp is shown unchanged.
            string built = radio.Built.Length >= 8
                ? $"{radio.Built[6..8]}.{radio.Built[4..6]}.{radio.Built[0..4]}" : radio.Built;
            // A null version means the radio's firmware reports no version, so its commit is shown
            // instead.
            CurrentVersion.Text = radio.Version is null
                ? $"Сборка {radio.Commit}" : $"Волна {FirmwareVariant.Shown(radio.Version)}";
            CurrentLine.Text = radio.Version is null
                ? $"собрана {built}, версию эта прошивка не сообщает"
                : $"сборка {radio.Commit} от {built}";
        }
        BundledButton.IsEnabled = BundledPath() is not null;
        // Образ ещё не выбран: берём скачанный.
        if (chosen is null && !takingBundled && BundledPath() is not null)
        { TakeBundled(); return; }
        // Образ другой модели не обновит эту рацию (и прежний выбор сбрасывается).
        if (chosen is not null && chosenName == BundledName && Session.Current.Radio is { } connected
            && FirmwareVariant.Of(chosen.Version) != FirmwareVariant.Of(connected.Version))
        {
            // Есть скачанный образ для этой модели: берём его.
            if (!takingBundled && BundledPath() is not null) { TakeBundled(); return; }
            // The stale downloaded image is dropped, so the write buttons become disabled below.
            chosen = null; chosenName = "";
            NewVersion.Text = "Не выбрана";
            NewLine.Text = $"На сайте пока нет сборки для {FirmwareVariant.Name(connected.Version)}";
        }
        if (Session.Current.Radio is { } radioNow)
        {
            // Moves the list to the connected radio's model. A variant missing from `Models` gives
            // -1 and leaves the list alone. `OnModelChanged` does nothing more here, because a
            // radio is present.
            int index = Array.FindIndex(Models, m => m.Variant == FirmwareVariant.Of(radioNow.Version));
            if (index >= 0 && ModelBox.SelectedIndex != index) ModelBox.SelectedIndex = index;
        }
        // Rewritten on each pass, because the comparison suffix depends on whichever radio is
        // connected now.
        if (chosen is { } image)
            NewLine.Text = $"{chosenName}{(image.HasCodec ? ", кодек уже внутри" : "")}{Compared(image.Version)}";
        UpdateButton.IsEnabled = chosen is not null;
        DfuButton.IsEnabled = chosen is not null;
        ShowNews();
    }

    /// <summary>Журнал изменений скачанной прошивки после версии, что стоит в рации.</summary>
    private void ShowNews()
    {
        // `since` is null without a radio or with an unreadable version, and then the title stays
        // plain.
        Version? since = FirmwareFeed.Number(Session.Current.Radio?.Version);
        string model = Session.Current.Radio is not null
            ? FirmwareVariant.Of(Session.Current.Radio.Version) : SelectedModel();
        bool bundled = chosenName == BundledName;
        // A changelog is only shown for downloaded images. A user file gives an empty list, which
        // hides the card.
        var changes = Session.Current.Feed is { } feed && bundled
            ? FirmwareFeed.ChangesSince(feed, since, false, model, false)
            : new List<(string Version, List<string> Lines)>();
        NewsCard.Visibility = changes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The version number goes into the title only when more than one changelog entry follows
        // it.
        NewsTitle.Text = since is not null && changes.Count > 1
            ? $"Что нового после {since}" : "Что нового";
        Message.FillChanges(NewsText, FirmwareFeed.Describe(changes, "Волна", 6));
    }

    /// <summary>Вариант прошивки для модели, выбранной в списке.</summary>
    private string SelectedModel() => Models[Math.Max(0, ModelBox.SelectedIndex)].Variant;

    /// <summary>
    /// Fires on every list selection, including the one set in the constructor and by `Refresh` or
    /// `OnDfu`.
    /// </summary>
    private void OnModelChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event arriving before the text block field is assigned.
        if (FirstInstallText is not null) ShowFirstInstallText();
        // Скачанная прошивка выбирается по тому, что рация сообщила при подключении: если рацию ещё
        // не распознали, но вариант в списке указан, берём файл по нему заранее, чтобы прошивка первой
        // установки не лежала прежней.
        if (IsLoaded && Session.Current.Radio is null && chosenName == BundledName
            && BundledPath() is not null) OnBundled(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Stores the selection, writes the version headline, and lets `Refresh` recompute the buttons,
    /// comparison and changelog.
    /// </summary>
    private void Choose(FirmwareImage fw, string name)
    {
        chosen = fw;
        chosenName = name;
        NewVersion.Text = fw.Version is not null ? $"Волна {fw.Version}" : "Прошивка без номера версии";
        NewLine.Text = $"{name}{(fw.HasCodec ? ", кодек уже внутри" : "")}{Compared(fw.Version)}";
        Refresh();
    }

    /// <summary>
    /// Returns a suffix comparing the candidate with the radio's version, or "" when either version
    /// is missing or unparsable. The candidate is reduced to its first space-separated token first,
    /// so "1.2 beta" is read as "1.2".
    /// </summary>
    private static string Compared(string? version)
    {
        string? radio = Session.Current.Radio?.Version;
        if (version is null || radio is null
            || !Version.TryParse(version.Split(' ')[0], out var theirs)
            || !Version.TryParse(radio.Split(' ')[0], out var current)) return "";
        // A positive sign means the candidate is newer and needs no remark. Zero means equal, and
        // a negative sign means the radio already runs a newer build.
        int sign = FirmwareVariant.Compare(FirmwareVariant.Of(radio), theirs, current,
            false, FirmwareVariant.IsShared(radio));
        // The suffix starts with ". " because it is appended straight after the image name.
        return sign > 0 ? "" : sign == 0 ? ". Эта версия в рации уже стоит" : ". В рации версия новее этой";
    }

    /// <summary>Выбирает скачанный образ так, чтобы Refresh не взялся за это ещё раз.</summary>
    private void TakeBundled()
    {
        // The flag is raised before loading, and `finally` lowers it even if loading throws, so
        // automatic selection is not blocked afterwards.
        takingBundled = true;
        try { OnBundled(this, new RoutedEventArgs()); }
        finally { takingBundled = false; }
    }

    /// <summary>
    /// Serves both as the button handler and as a direct call. The path is looked up again, so the
    /// choice follows the current radio or list model.
    /// </summary>
    private void OnBundled(object sender, RoutedEventArgs e)
    {
        string? path = BundledPath();
        if (path is null) return;
        // Only corrupt-data errors get a message here.
        try { Choose(FirmwareImage.Load(path), BundledName); }
        catch (InvalidDataException error) { Message.Show(window, "Скачанная прошивка повреждена", error.Message, MessageKind.Error); }
    }

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        // Only .bin files are offered. A cancelled dialog leaves the current choice untouched.
        var dialog = new OpenFileDialog { Filter = "Прошивка Волны (*.bin)|*.bin" };
        if (dialog.ShowDialog(window) != true) return;
        // The file name, not the full path, becomes `chosenName`, so it never counts as
        // downloaded.
        try { Choose(FirmwareImage.Load(dialog.FileName), Path.GetFileName(dialog.FileName)); }
        catch (InvalidDataException error) { Message.Show(window, "Этот файл не подходит", error.Message, MessageKind.Warning); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Message.Show(window, "Файл не открылся", error.Message, MessageKind.Warning); }
    }

    /// <summary>
    /// Self-update over the radio's normal USB link. The checks run in this order: DM-32 redirect,
    /// hard family stop, soft model warning, user confirmation, then a probe for self-update
    /// support.
    /// </summary>
    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        var fw = chosen!;
        // A connected DM-32 is never self-updated. It always goes through the cable loader.
        if (Session.Current.Radio?.Version is { } ours && FirmwareVariant.IsDm32(FirmwareVariant.Of(ours)))
        {
            await FlashDm32(fw);
            return;
        }
        // A firmware family that differs from the radio's is refused outright. A mere model
        // mismatch below only asks for confirmation.
        if (Session.Current.Radio?.Version is { } current
            && FirmwareVariant.OtherFamily(FirmwareVariant.Of(current), fw.Version))
        {
            Message.Show(window, "Файл для другой рации",
                $"В рации Волна для {FirmwareVariant.Name(current)}, а файл собран для "
                + $"{FirmwareVariant.Name(fw.Version)}. Такой файл программа не запишет.", MessageKind.Error);
            return;
        }
        if (FirmwareVariant.Mismatch(Session.Current.Radio?.Version, fw.Version) is { } warning
            && !Message.Ask(window, "Другая модель рации?", $"{warning} Ставить этот файл?", "Ставить"))
            return;
        if (!Message.Ask(window, "Обновить прошивку?",
                $"В рацию будет записана {NewVersion.Text} ({chosenName}). Рация перезагрузится сама, это займёт около полутора минут. Всё это время не отключайте кабель.",
                "Обновить"))
            return;
        bool ready;
        try
        {
            // The probe runs off the UI thread on its own link, which is disposed before the write
            // opens a fresh one.
            ready = await Task.Run(() =>
            {
                using RadioLink link = RadioLink.Open();
                return link.SupportsSelfUpdate();
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Message.Show(window, "Рация не отвечает", "Проверьте кабель и что рация включена. " + error.Message, MessageKind.Warning);
            return;
        }
        if (!ready)
        {
            Message.Show(window, "Эта прошивка не обновляется по USB",
                $"В рации {CurrentVersion.Text.ToLowerInvariant()}: в ней ещё нет обновления из CPS. "
                + "Один раз поставьте файл Волны стандартной CPS OpenGD77, как обычную прошивку. "
                + "Все следующие обновления пойдут отсюда, без режима прошивки и кнопок.",
                MessageKind.Warning);
            return;
        }

        // Written on the worker thread and read after the busy task finishes, for the
        // before-and-after status text.
        string? before = null;
        await window.Busy("Обновление прошивки", async progress =>
        {
            RadioInfo? again = await Task.Run<RadioInfo?>(() =>
            {
                using (RadioLink link = RadioLink.Open())
                {
                    before = link.ReadInfo().Title;
                    window.BusyStage("передача в рацию");
                    // The image is sent padded as-is when it already carries the codec or is for
                    // the MD-380. Otherwise the codec from the bundled donor is merged in.
                    byte[] image = fw.HasCodec || FirmwareVariant.Of(fw.Version) == FirmwareVariant.Md380
                        ? fw.Padded() : fw.WithCodec(CodecDonor.Bundled());
                    // Transfer fills progress from 0.05 to 0.80, so p = 0.5 reports 0.425.
                    link.UpdateFirmware(image, new Progress<double>(p => progress.Report(0.05 + p * 0.75)));
                }
                // The link is closed when the `using` block ends, before the reboot wait, so the
                // port is free when the radio reappears.
                window.BusyStage("рация прошивает себя, не выключайте её");
                // The radio gets 150 seconds to return. The first 8 seconds are skipped, since it
                // is rewriting itself.
                DateTime until = DateTime.UtcNow.AddSeconds(150);
                Thread.Sleep(8000);
                while (DateTime.UtcNow < until)
                {
                    // The remaining 0.20 grows with elapsed time and is capped at 0.99. With 75 s
                    // left, progress is 0.80 + 75/150·0.20 = 0.90.
                    progress.Report(Math.Min(0.99, 0.80 + (150 - (until - DateTime.UtcNow).TotalSeconds) / 150.0 * 0.20));
                    try
                    {
                        // A found port does not mean the radio answers yet, so open and read
                        // errors are swallowed and retried every 2 seconds.
                        if (PortFinder.Find() is { })
                        {
                            using RadioLink link = RadioLink.Open();
                            return link.ReadInfo();
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (TimeoutException) { }
                    Thread.Sleep(2000);
                }
                // Null means the deadline passed without an answer, which leads to the "not back
                // yet" warning rather than an error.
                return null;
            });
            window.ShowRadio(again);
            // Runs after the new radio info is handed to the window, so the comparison and
            // changelog use the new version.
            Refresh();
            if (again is null)
                Message.Show(window, "Рация пока не вернулась",
                    "Образ принят, рация прошивает себя. Если через пару минут она не включится сама, выключите и включите её ручкой.",
                    MessageKind.Warning);
            else
                window.Status($"Прошивка обновлена: была {before}, стала {again.Title}");
        });
    }

    /// <summary>Открыть порт загрузчика, повторяя попытки, пока порт занят.</summary>
    private static Dm32Loader OpenDm32Loader(string portName)
    {
        // A busy port throws `UnauthorizedAccessException`. It is retried every 250 ms for up to
        // 41 tries, about 10 seconds. On the last try the filter is false, so the exception
        // propagates.
        for (int attempt = 0; ; attempt++)
            try { return new Dm32Loader(portName); }
            catch (UnauthorizedAccessException) when (attempt < 40) { Thread.Sleep(250); }
    }

    /// <summary>
    /// Writes through the DM-32 programming cable. The image must be a DM-32 build, the cable's COM
    /// port must be found, and the loader then waits for the radio to enter its bootloader.
    /// </summary>
    private async Task FlashDm32(FirmwareImage fw)
    {
        if (!fw.IsDm32)
        {
            Message.Show(window, "Файл для другой рации",
                $"Выбрана Baofeng DM-32UV, а файл собран для {FirmwareVariant.Name(fw.Version)}. "
                + "Такой файл программа не запишет: выберите прошивку для DM-32.", MessageKind.Error);
            return;
        }
        // With no cable port found nothing is opened, and the user gets hardware hints instead.
        string? portName = PortFinder.FindDm32Cable();
        if (portName is null)
        {
            Message.Show(window, "Кабель не найден",
                "Не видно кабеля программирования DM-32. Подключите его к компьютеру и проверьте, "
                + "что Windows поставила для него драйвер: в диспетчере устройств он есть среди COM-портов. "
                + "Если к компьютеру подключено несколько USB-COM адаптеров, оставьте только кабель рации.",
                MessageKind.Warning);
            return;
        }
        string how = BootloaderHow(FirmwareVariant.Dm32);
        // Only the first character of the instruction is lowercased, so it continues the sentence
        // after the button name.
        if (!Message.Ask(window, "Прошить DM-32?",
            $"В рацию будет записана {NewVersion.Text} ({chosenName}). После «Прошить» {how.ToLowerInvariant()[0]}{how[1..]} "
            + "Стирание занимает 15 секунд, запись около двух минут. Не отключайте кабель, пока не закончится.", "Прошить"))
            return;
        // Set inside the worker. It stays false when the two-minute wait expires, which is
        // reported separately from a failed busy task.
        bool found = false;
        if (!await window.Busy("Прошивка DM-32", async progress =>
        {
            await Task.Run(() =>
            {
                using Dm32Loader loader = OpenDm32Loader(portName);
                // The assignment inside the condition records whether the bootloader answered
                // before deciding to flash.
                if (!(found = loader.WaitForBootloader(TimeSpan.FromMinutes(2))))
                    return;
                // The image is converted by `Dm32Codec.Merge` before writing. The loader reports
                // progress to the busy overlay directly.
                loader.Flash(Dm32Codec.Merge(fw.Bytes), progress);
            });
        })) return;
        if (!found)
        {
            Message.Show(window, "Рация не вошла в режим прошивки",
                $"За две минуты загрузчик рации не ответил. {how} Если светодиод не загорелся, кабель вставлен не до конца.",
                MessageKind.Warning);
            return;
        }
        window.Status("Волна записана в DM-32");
        Message.Show(window, "Готово", "Рация перезапустится с Волной сама. Если экран остался тёмным, выключите и включите её ручкой.",
            MessageKind.Info);
    }

    /// <summary>
    /// Шаги перед прошивкой из загрузчика: драйвер WinUSB, если рация в загрузчике без него, и сама
    /// рация на USB. False, если прошивать нельзя: что делать, пользователю уже сказано.
    /// </summary>
    private async Task<bool> ReachBootloader()
    {
        // Returns true only once the bootloader opens over libusb. It offers a WinUSB install when
        // the device has another driver, or when it is absent but Windows has seen it before.
        DfuOpenProblem? problem = await Task.Run(OpenProblem);
        // Без WinUSB загрузчик либо виден с чужим драйвером, либо не виден вовсе, хотя Windows его уже встречала.
        if (problem is DfuOpenProblem.WrongDriver || (problem is DfuOpenProblem.NotFound && DfuDriver.BootloaderSeen()))
        {
            if (!Message.Ask(window, "Поставить драйвер загрузчика?",
                    "Если рация в режиме прошивки подключена, а программа её не видит, ей нужен драйвер WinUSB. "
                    + "Программа поставит его сама, Windows спросит разрешение администратора.", "Поставить"))
                return false;
            bool installed = false;
            if (!await window.Busy("Установка драйвера", async _ =>
                    installed = await Task.Run(() => DfuDriver.Install(!Environment.IsPrivilegedProcess))))
                return false;
            if (!installed)
            {
                Message.Show(window, "Драйвер не поставлен",
                    "Windows не дала поставить драйвер, или это отменили. Попробуйте ещё раз и разрешите изменения в окне Windows.",
                    MessageKind.Warning);
                return false;
            }
            // После установки рация появляется на USB не сразу.
            for (int attempt = 0; attempt < 10 && (problem = await Task.Run(OpenProblem)) is not null; attempt++)
                await Task.Delay(1000);
        }
        // Рации всё нет: ещё одна попытка под Busy объяснит причину.
        return problem is null
            || await window.Busy("Поиск рации в загрузчике", _ => Task.Run(() => LibUsbControl.Open().Dispose()));
    }

    /// <summary>
    /// Opens the device only to test it and disposes it at once. A `DfuOpenException` becomes its
    /// problem code, and null means reachable.
    /// </summary>
    private static DfuOpenProblem? OpenProblem()
    {
        try { LibUsbControl.Open().Dispose(); return null; }
        catch (DfuOpenException error) { return error.Problem; }
    }

    /// <summary>
    /// Flashes from the bootloader. The model is taken from the list and reconciled with what the
    /// bootloader reports before any write.
    /// </summary>
    private async void OnDfu(object sender, RoutedEventArgs e)
    {
        // У DM-32 свой загрузчик: прошивка идёт через кабель программирования.
        if (FirmwareVariant.IsDm32(SelectedModel()))
        {
            // The DM-32 path is chosen by the list selection, since no radio is connected. Without
            // a chosen image nothing happens.
            if (chosen is { } dm32) await FlashDm32(dm32);
            return;
        }
        if (!await ReachBootloader()) return;
        // `Identify` runs on its own short-lived link. `reported` may be null, and then no model
        // correction happens.
        string? reported = await Task.Run(() =>
        {
            using var link = LibUsbControl.Open();
            return new DfuFlasher(link).Identify();
        });
        // The bootloader cannot tell 10 W from 5 W or one MD-9600 board from another, so those
        // list choices count as matching.
        string? detected = DfuFlasher.VariantOf(reported);
        string selected = SelectedModel();
        // Загрузчик не отличает 10 Вт от 5 Вт и не называет плату MD-9600: такой выбор в списке остаётся.
        bool matches = detected == selected
            || (detected == FirmwareVariant.Uv380 && selected == FirmwareVariant.Uv390Plus10W)
            || (detected == FirmwareVariant.Md9600 && FirmwareVariant.IsMd9600(selected));
        if (detected is not null && !matches)
        {
            // Загрузчик назвал другую модель: выбираем её в списке.
            int index = Array.FindIndex(Models, m => m.Variant == (detected == FirmwareVariant.Md9600 ? FirmwareVariant.Md9600V5 : detected));
            ModelBox.SelectedIndex = index;
            // A user-picked file is kept. Otherwise the downloaded image is reloaded for the newly
            // selected model.
            if (chosenName == BundledName || chosen is null) OnBundled(this, new RoutedEventArgs());
        }
        // Read after the possible reload, since `OnBundled` may have replaced or failed to set it.
        FirmwareImage? fw = chosen;
        if (fw is null)
        {
            Message.Show(window, "Нет прошивки", "Программа ещё не скачала прошивку с radio-firmware.example. Проверьте интернет или выберите файл кнопкой «Выбрать файл».", MessageKind.Warning);
            return;
        }
        // Re-read, because the list may have been switched above.
        string model = SelectedModel();
        string modelName = Models.First(m => m.Variant == model).Name;
        string radio = reported is null ? "" : $"Загрузчик назвал рацию: {reported}. ";
        if (FirmwareVariant.OtherFamily(model, fw.Version))
        {
            Message.Show(window, "Файл для другой рации",
                $"{radio}Выбрана модель {modelName}, а файл собран для {FirmwareVariant.Name(fw.Version)}. "
                + "Такой файл программа не запишет: выберите прошивку для этой рации.", MessageKind.Error);
            return;
        }
        if (fw.Version is not null && FirmwareVariant.Of(fw.Version) != model
            && !Message.Ask(window, "Файл для другой модели?",
                $"{radio}Выбрана модель {modelName}, а файл собран для {FirmwareVariant.Name(fw.Version)}. "
                + "Не та сборка путает кнопки, оставляет экран тёмным или неправильно управляет передатчиком. Ставить этот файл?",
                "Ставить"))
            return;
        // A note about the 10 W model is added only when the plain 5 W model is both selected and
        // detected. Any MD-9600 gets the board note.
        string modelHint = model == FirmwareVariant.Uv380 && detected == FirmwareVariant.Uv380
                ? " Если на наклейке под аккумулятором написано Output 10W, выберите в списке MD-UV390 Plus 10 Вт: по USB загрузчик их не различает."
                : FirmwareVariant.IsMd9600(model) ? " " + Md9600Boards : "";
        if (!Message.Ask(window, "Прошить из загрузчика?",
            $"{radio}В рацию {modelName} будет записана {NewVersion.Text} ({chosenName}). Займёт меньше минуты, не отключайте кабель.{modelHint}",
            "Прошить"))
            return;
        // The codec is merged unless the model is the MD-380 or the image already has it, matching
        // the self-update path.
        bool withCodec = model != FirmwareVariant.Md380 && !fw.HasCodec;
        bool flashed = await window.Busy("Прошивка из загрузчика", async progress =>
        {
            await Task.Run(() =>
            {
                // The merged image is built on the worker thread before the device is opened.
                byte[] image = withCodec ? fw.WithCodec(CodecDonor.Bundled()) : fw.Bytes;
                using var link = LibUsbControl.Open();
                // The flashing key comes from the selected model, so a wrong list choice changes
                // which key is used.
                new DfuFlasher(link).Flash(image, DfuFlasher.KeyFor(model), progress);
            });
        });
        if (flashed)
        {
            window.Status($"Волна записана в {modelName}");
            Message.Show(window, "Готово", "Рация перезапустится с Волной сама. Если экран остался тёмным, выключите и включите её ручкой. После этого рацию можно читать и настраивать отсюда, а следующие обновления пойдут без режима прошивки.", MessageKind.Info);
        }
    }
}
