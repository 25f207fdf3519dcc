/*
 * Runs the main window of a radio programming tool. It hosts pages that are created on first use,
 * checks for a connected radio every two seconds, offers program and firmware updates from a
 * downloaded feed, and reads or writes the radio's codeplug. Session.Current holds the state that
 * pages and handlers share: radio info, codeplug image, settings and feed. The busy and offering
 * flags keep this work from overlapping: timer ticks and update offers return early during a modal
 * question or a long operation, and Busy refuses to start a second operation. Status text and
 * progress go through Status, ShowProgress and Announce so that screen readers hear each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Calrivik.Cps.App.Pages;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.App;

/// <summary>Сама форма: слева страницы с задачами, сверху кнопки и рация, внизу строка состояния и прогресс.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Pages cached by their nav name, so each page keeps its state between visits; ShowPage fills
    /// this on demand.
    /// </summary>
    private readonly Dictionary<string, UserControl> pages = new();
    /// <summary>
    /// Set while Busy, a download or a driver restore runs; timer ticks, update offers and
    /// ShowRadio's status line check it and stay out of the way.
    /// </summary>
    private bool busy;

    /// <summary>Опрос остановлен: обновления больше не предлагаются.</summary>
    private bool quiet;

    /// <summary>Сейчас открыт вопрос пользователю: второе окно подряд не открывать.</summary>
    private bool offering;
    /// <summary>
    /// Key of the radio-version/offered-version pair already asked about, so the firmware question
    /// is not repeated on every tick.
    /// </summary>
    private string? firmwareOffered;
    /// <summary>
    /// Port seen on the previous tick; WatchRadio reads the radio again only when this changes, and
    /// resets it to null to force a retry.
    /// </summary>
    private string? watchedPort;

    /// <summary>Этап записи или чтения, чтобы экранный диктор читал «чтение, заголовки» короткой строкой.</summary>
    private string busyStage = "";
    /// <summary>
    /// Last percent shown, or -1 before the first report so the first value is always spoken.
    /// </summary>
    private int busyPercent = -1;

    /// <summary>Каждые две секунды: подключили рацию или отключили.</summary>
    private readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Sets the window size first, then hooks session loading, then starts the radio timer and runs
    /// the feed fetch once the window has loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Clamping to the work area keeps the window and its minimum size within small or scaled
        // screens; a 1200-wide XAML size on a 1024-wide work area becomes 1024.
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, work.Width);
        MinHeight = Math.Min(MinHeight, work.Height);
        Width = Math.Min(Width, work.Width);
        Height = Math.Min(Height, work.Height);

        // Opening or reading a codeplug makes writing and saving possible, and each page created
        // so far redraws from the new data.
        Session.Current.Loaded += () =>
        {
            WriteButton.IsEnabled = SaveButton.IsEnabled = true;
            foreach (var page in pages.Values.OfType<IPage>())
                page.Refresh();
        };

        // The overview page is the one shown at start; the other pages are built only when first
        // opened.
        ShowPage("Overview");

        watch.Tick += async (_, _) => await WatchRadio();
        watch.Start();
        // Fetching on Loaded rather than in the constructor lets the offer dialogs use a window
        // that is already shown as their owner.
        Loaded += async (_, _) => await FetchFirmware();
    }

    /// <summary>Останавливает опрос рации и больше не предлагает обновлений.</summary>
    internal void StopWatching()
    {
        // Only the timer is stopped; setting quiet also blocks offers from a feed fetch that is
        // still running.
        watch.Stop();
        quiet = true;
    }

    /// <summary>
    /// Downloads the update feed into the session, then refreshes the firmware page and offers a
    /// newer program first, then newer firmware.
    /// </summary>
    private async Task FetchFirmware()
    {
        try
        {
            Session.Current.Feed = await FirmwareFeed.UpdateAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or IOException or InvalidDataException
                                       or System.Text.Json.JsonException)
        {
            // A failed fetch is reported only when the session has no feed at all; on failure no
            // offers are made.
            if (Session.Current.Feed is null)
                Status("Нет связи с firmware-updates.example: прошивку можно поставить только из файла, пока программа её не скачает");
            return;
        }
        // The firmware page is refreshed only if it was already built; otherwise it reads the feed
        // when first opened.
        if (pages.TryGetValue("Firmware", out var page))
            (page as IPage)?.Refresh();
        await OfferNewerCps(Session.Current.Feed);
        OfferNewerFirmware();
    }

    /// <summary>Новая CPS выходит редко, про прошивку программа уже знает.</summary>
    private async Task OfferNewerCps(Feed? feed)
    {
        // Version.Build is -1 when the assembly version has only two parts, so it is taken as 0
        // below; 1.4 becomes 1.4.0 and is compared with the feed's version.
        var running = typeof(MainWindow).Assembly.GetName().Version;
        // Any active flag, a missing feed or installer entry, or an installer that is not newer
        // ends the offer at once.
        if (quiet || busy || offering || feed is null || FirmwareFeed.Installer(feed) is not (var file, var version) || running is null
            || version <= new Version(running.Major, running.Minor, Math.Max(running.Build, 0))) return;
        var runningVersion = new Version(running.Major, running.Minor, Math.Max(running.Build, 0));
        // The change notes cover only releases after the running version; the Ask dialog shows a
        // third button for them only when there are some.
        var changes = FirmwareFeed.Describe(FirmwareFeed.ChangesSince(feed, runningVersion, true), "CPS");
        // Marked for the duration of the modal question so a timer tick does not open a second
        // dialog over it.
        offering = true;
        bool yes = Message.Ask(this, $"Вышла CPS {version}",
            $"У вас CPS {runningVersion}. Скачать новую с firmware-updates.example и поставить? " +
            "Программа закроется, установщик заменит её, кодплаги и настройки останутся.",
            "Скачать и поставить", "Позже", changes.Length > 0 ? "Что нового" : null, changes);
        offering = false;
        if (!yes) return;

        // Kept busy during the download so the timer does not open the radio port; finally clears
        // it on both success and failure.
        busy = true;
        Status($"Скачиваю CPS {version}...");
        string saved;
        try
        {
            saved = await FirmwareFeed.DownloadInstallerAsync(file);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        {
            Status($"CPS не скачалась: {ex.Message}");
            return;
        }
        finally { busy = false; }

        // После запуска установщика программа закрывается.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/i \"{saved}\"")
        {
            UseShellExecute = true,
        });
        // The program exits right after starting the installer so that its files can be replaced.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Asks once per connection whether to open the firmware page when the feed has newer firmware
    /// for the connected radio.
    /// </summary>
    private void OfferNewerFirmware()
    {
        var feed = Session.Current.Feed;
        var radio = Session.Current.Radio;
        // Firmware is offered only when the radio runs a recognised Calrivik version, the feed has a
        // newer one for it, and an image for its variant is available.
        if (quiet || busy || offering || feed is null || radio?.Version is null
            || FirmwareFeed.Number(radio.Version) is not { } installed
            || FirmwareFeed.NewerFor(feed, radio.Version) is not (var file, var version)
            || FirmwareFeed.ImageFor(feed, FirmwareVariant.Of(radio.Version)) is null) return;

        // The key pairs the radio's version with the offered one, so each pair is asked about once
        // per connection. WatchRadio clears it on disconnect.
        var key = radio.Version + "/" + version;
        // The same pair is not asked about again; a different offered version or a different radio
        // version makes a new key and a new question.
        if (firmwareOffered == key) return;
        firmwareOffered = key;

        // The change list is built from the installed version number for this radio's variant,
        // including changes shared across variants as FirmwareVariant.IsShared decides.
        var changes = FirmwareFeed.Describe(FirmwareFeed.ChangesSince(feed, installed,
            false, FirmwareVariant.Of(radio.Version), FirmwareVariant.IsShared(radio.Version)), "Волна");
        offering = true;
        bool yes = Message.Ask(this,
            $"Вышла Волна {version} для {FirmwareVariant.Model(radio.Version)}",
            $"В рации стоит Волна {installed}. Новая прошивка уже скачана, поставить её можно на странице «Прошивка», " +
            "каналы, настройки и калибровка останутся.",
            "К прошивке", "Позже", changes.Length > 0 ? "Что нового" : null, changes);
        offering = false;
        // The answer only opens the firmware page; flashing itself is done there.
        if (yes) Navigate("Firmware");
    }

    /// <summary>Заводская CPS отпускает порт не сразу, и повтор переначинает отсчёт.</summary>
    private async Task WatchRadio()
    {
        // Skipped while a task or dialog is active, so the radio port is never opened under a
        // write or a question.
        if (busy || offering) return;
        var port = PortFinder.Find();
        // A visible port means the driver is fine, so a later driver problem may be asked about
        // again.
        if (port is not null) portDriverOffered = false;
        else
        {
            // With no port, the no-answer count and the one-time question start over for the next
            // connection.
            silentTicks = 0;
            firstInstallOffered = false;
            // When a wrong driver is found, this tick does nothing else.
            if (await OfferPortDriver()) return;
        }
        // Nothing changes on the same port, so a connected radio is read only once, not every two
        // seconds.
        if (port == watchedPort) return;
        watchedPort = port;

        RadioInfo? info = null;
        if (port is not null)
        {
            try
            {
                // The port is read on a worker thread so the window keeps responding while the
                // radio answers.
                info = await Task.Run(() =>
                {
                    // Only the radio's info is read here.
                    using var link = RadioLink.Open(port);
                    return link.ReadInfo();
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or TimeoutException or InvalidOperationException)
            {
                // Another program has the port right now: try again next time.
                watchedPort = null;
                // Four in a row is eight seconds.
                if (++silentTicks == 4)
                    OfferFirstInstall($"Рация на {port} не отвечает так, как отвечает Волна.",
                                      port == PortFinder.FindDm32Cable() ? FirmwareVariant.Dm32 : "");
                return;
            }
        }
        // A successful read or a disconnect ends the failure streak.
        silentTicks = 0;
        ShowRadio(info);
        // A radio that answers but reports no version runs other firmware; its commit is shown,
        // and RadioType 5 selects the MD-9600 V5 bootloader hint.
        if (info is { Version: null })
            OfferFirstInstall($"В рации стоит не Волна (сборка {info.Commit}): OpenGD77 или другая прошивка.",
                              info.RadioType == 5 ? FirmwareVariant.Md9600V5 : "");
        // A null info here means the port went away, because a failed read has already returned.
        if (info is null) Status("Рация отключена");
        foreach (var page in pages.Values.OfType<IPage>())
            page.Refresh();
        // After a disconnect the newer firmware may be offered again.
        if (info is null) firmwareOffered = null;
        // Called on every change, so a newly connected radio is checked against the feed at once.
        OfferNewerFirmware();
    }

    /// <summary>Только один раз за подключение: обещание про загрузчик нельзя повторять каждые две секунды.</summary>
    private bool firstInstallOffered;

    /// <summary>Сколько раз подряд рация на порту не ответила.</summary>
    private int silentTicks;

    /// <summary>
    /// Shows the bootloader instructions for the given variant; an empty variant gives the generic
    /// hint from FirmwarePage.BootloaderHow.
    /// </summary>
    private void OfferFirstInstall(string what, string variant = "")
    {
        if (firstInstallOffered) return;
        firstInstallOffered = true;
        // The status line keeps the hint even after the dialog is dismissed.
        Status("В рации не Волна: поставьте её из загрузчика на странице «Прошивка»");
        offering = true;
        bool yes = Message.Ask(this, "В рации не Волна", what +
            " Такую рацию обычное обновление не прошьёт, Волну ставят один раз из загрузчика. " +
            FirmwarePage.BootloaderHow(variant) +
            " Потом на странице «Прошивка» выберите модель и нажмите «Прошить из загрузчика».",
            "К прошивке", "Позже");
        offering = false;
        if (yes) Navigate("Firmware");
    }
    /// <summary>
    /// Set after the driver question so it is not asked every tick; cleared when a port appears,
    /// when no wrong driver is found, or after a successful restore.
    /// </summary>
    private bool portDriverOffered;

    /// <summary>После Zadig и чужих CPS у рации нет COM-порта: предлагается вернуть драйвер.</summary>
    private async Task<bool> OfferPortDriver()
    {
        // WrongDriver returns the name of the driver that took the device, or null when none did.
        var other = PortDriver.WrongDriver();
        if (other is null) { portDriverOffered = false; return false; }
        // A radio shown before the driver changed is cleared, so the window does not show it as
        // still connected.
        if (watchedPort is not null)
        {
            watchedPort = null;
            ShowRadio(null);
            Status("Рация без COM-порта");
        }
        // Still returns true after a declined or failed attempt, so WatchRadio stays idle until
        // the driver is fixed.
        if (portDriverOffered) return true;
        portDriverOffered = true;

        offering = true;
        bool yes = Message.Ask(this, "Рация без COM-порта",
            $"Рация подключена, но Windows поставила на неё драйвер {other} вместо драйвера USB-порта. " +
            "Так бывает после Zadig и программ OpenGD77, и тогда рацию не видит ни одна CPS. " +
            "Программа вернёт стандартный драйвер Windows, каналы и настройки в рации это не тронет. " +
            "Windows спросит разрешение администратора.", "Вернуть драйвер", "Отмена");
        offering = false;
        // A declined question leaves portDriverOffered set, so it is not asked again for this
        // device.
        if (!yes) return true;

        Status("Возвращается драйвер USB-порта...");
        // Restore waits for the system's administrator prompt, so it runs on a worker thread with
        // busy set to hold off ticks.
        busy = true;
        var restored = await Task.Run(() => PortDriver.Restore());
        busy = false;
        if (!restored)
        {
            Message.Show(this, "Драйвер не вернулся",
                "Windows не дала поменять драйвер, или это отменили. Попробуйте ещё раз и разрешите изменения в окне Windows.",
                MessageKind.Warning);
            return true;
        }
        // After success the flag is cleared, so if the driver is still wrong it will be asked
        // about again.
        portDriverOffered = false;
        Status("Драйвер USB-порта на месте, рация сейчас появится");
        return true;
    }

    /// <summary>
    /// Builds a page on first request, caches it under its name, shows it and refreshes it from the
    /// session.
    /// </summary>
    internal void ShowPage(string name)
    {
        if (!pages.TryGetValue(name, out var page))
        {
            // Any name not listed gets an overview page, cached under that name.
            page = name switch
            {
                "Firmware" => new FirmwarePage(this),
                "Settings" => new SettingsPage(this),
                "Channels" => new ChannelsPage(this),
                "TgLists" => new GroupTreePage(this, Grouping.TgLists),
                "Contacts" => new ContactsPage(this),
                "Book" => new BookPage(this),
                "Keys" => new KeysPage(this),
                "Calibration" => new CalibrationPage(this),
                _ => new OverviewPage(this),
            };
            // Each page gets this window so it can call Status, Busy and Navigate.
            pages[name] = page;
        }
        PageHost.Content = page;
        (page as IPage)?.Refresh();
    }

    /// <summary>
    /// Checks the nav button whose Tag matches; if no button matches, nothing changes.
    /// </summary>
    internal void Navigate(string name)
    {
        foreach (var item in Nav.Children.OfType<RadioButton>())
            if ((string?)item.Tag == name) item.IsChecked = true;
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // The null check skips nav events raised before PageHost is assigned.
        if (sender is RadioButton { Tag: string name } && PageHost != null)
            ShowPage(name);
    }

    /// <summary>
    /// Программно задаваемый текст прогресса диктору не объявляется сам: NVDA и JAWS читают
    /// строку состояния только по уведомлению, поэтому при каждом изменении оно посылается явно.
    /// Текст ставится полным, с именем этапа, чтобы «78 %» не звучало без подсказки, что происходит.
    /// </summary>
    internal void Status(string text)
    {
        // Must run on the UI thread, since it sets the text block directly.
        StatusText.Text = text;
        Announce();
    }

    /// <summary>
    /// Called from worker threads during reading or writing; Invoke moves the change to the UI
    /// thread, and the stage appears in the next progress text.
    /// </summary>
    internal void BusyStage(string stage) =>
        Dispatcher.Invoke(() => busyStage = stage);

    /// <summary>Сообщает экранному диктору, что строка состояния изменилась.</summary>
    private void Announce()
    {
        // A peer is created if the text block has none yet; without a peer there is nothing to
        // announce.
        var peer = UIElementAutomationPeer.FromElement(StatusText) ?? UIElementAutomationPeer.CreatePeerForElement(StatusText);
        if (peer is null) return;
        // NVDA не объявляет программно записанный текст без уведомления.
        peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Runs on the UI thread, because the Progress&lt;double&gt; created in Busy on that thread
    /// posts its reports there.
    /// </summary>
    private void ShowProgress(string what, double p)
    {
        Progress.Value = p;
        // The fraction is clamped to 0..1 and rounded, so 0.784 becomes 78 and values above 1 show
        // 100.
        int percent = (int)Math.Round(Math.Clamp(p, 0, 1) * 100);
        // Repeated reports of the same percent neither redraw nor speak.
        if (percent == busyPercent) return;
        // Диктор объявляет прогресс каждые десять процентов,
        // иначе при записи — минуты тишины, будто окно зависло.
        bool speak = busyPercent < 0 || percent / 10 != busyPercent / 10;
        busyPercent = percent;
        StatusText.Text = busyStage.Length > 0 ? $"{what}: {busyStage}, {percent} %" : $"{what}: {percent} %";
        if (speak) Announce();
    }

    /// <summary>
    /// Stores the radio in the session and updates the connection chip; a null info shows the
    /// disconnected state.
    /// </summary>
    internal void ShowRadio(RadioInfo? info)
    {
        Session.Current.Radio = info;
        RadioChipText.Text = info is null ? "Рация не подключена"
            : info.Version is null ? $"Не Волна · {info.Commit}"
            : $"{FirmwareVariant.Model(info.Version)} · {info.Version.Split(' ')[0]}";
        // The dot color comes from the window's Muted and Ok brush resources.
        RadioDot.Fill = (System.Windows.Media.Brush)FindResource(info is null ? "Muted" : "Ok");
        // Не перезаписываем результат задачи, пока занято: слова об ошибке записи не должно
        // уйти следом от фонового опроса.
        if (info is not null && !busy)
            StatusText.Text = info.Version is null
                ? $"На связи рация не с Волной (сборка {info.Commit})"
                : $"Рация на связи: {FirmwareVariant.Name(info.Version)}, Волна {info.Version.Split(' ')[0]}";
    }

    /// <summary>Длинные операции идут в фоне, пока программа говорит «занят».</summary>
    internal async Task<bool> Busy(string what, Func<IProgress<double>, Task> work)
    {
        // A second call while busy returns false at once, with no message.
        if (busy) return false;
        busy = true;
        // Read and Write are disabled for the whole operation; finally enables Read again and
        // Write only when the session has data.
        ReadButton.IsEnabled = WriteButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        busyStage = "";
        // -1 makes the first progress report of this operation speak.
        busyPercent = -1;
        StatusText.Text = $"{what}...";
        Announce();
        try
        {
            await work(new Progress<double>(p => ShowProgress(what, p)));
            // The ready text replaces only this task's own progress or start text, so a summary
            // set by the work through Status stays.
            if (StatusText.Text.StartsWith(what + ":", StringComparison.Ordinal) || StatusText.Text == what + "...")
                StatusText.Text = $"{what}: готово";
            Announce();
            System.Media.SystemSounds.Asterisk.Play();
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"{what} не удалось";
            Announce();
            System.Media.SystemSounds.Hand.Play();
            Message.Show(this, $"{what} не удалось", Explain(ex), MessageKind.Error);
            return false;
        }
        finally
        {
            busy = false;
            busyStage = "";
            Progress.Visibility = Visibility.Hidden;
            ReadButton.IsEnabled = true;
            WriteButton.IsEnabled = Session.Current.HasData;
        }
    }

    /// <summary>
    /// The patterns are checked in order: each specific DfuOpenException problem comes before the
    /// general DfuOpenException case, which is reported as a missing libusb-1.0.dll.
    /// </summary>
    private static string Explain(Exception ex) => ex switch
    {
        Calrivik.Cps.Radio.Dfu.DfuOpenException { Problem: Calrivik.Cps.Radio.Dfu.DfuOpenProblem.NotFound }
            => "Рация в режиме прошивки не найдена. " + FirmwarePage.BootloaderHow("") +
               " У MD-9600 иначе: " + FirmwarePage.BootloaderHow(FirmwareVariant.Md9600V5) +
               " Потом переподключите кабель.",
        Calrivik.Cps.Radio.Dfu.DfuOpenException { Problem: Calrivik.Cps.Radio.Dfu.DfuOpenProblem.WrongDriver }
            => "У рации в режиме прошивки драйвер от программ TYT, с ним Волна CPS не работает. " +
               "Нажмите «Прошить из загрузчика» на странице «Прошивка»: программа предложит поставить " +
               "драйвер WinUSB из Windows.",
        Calrivik.Cps.Radio.Dfu.DfuOpenException { Problem: Calrivik.Cps.Radio.Dfu.DfuOpenProblem.Busy }
            => "Рация занята другой программой: закройте заводскую CPS, CPS OpenGD77 и загрузчики прошивок.",
        Calrivik.Cps.Radio.Dfu.DfuOpenException
            => "Нет библиотеки libusb-1.0.dll рядом с программой. Переустановите Волна CPS.",
        IOException { Message: var m } when m.Contains("не найдена")
            => "Рация не найдена на USB. Проверьте кабель и что рация включена. " +
               "Если Windows не видит рацию, переподключите кабель.",
        UnauthorizedAccessException
            => "Порт рации занят другой программой. Закройте другие CPS и терминалы и попробуйте снова.",
        _ => ex.Message,
    };

    /// <summary>Читает рацию целиком: кодплаг, справочник, логотипы и настройки.</summary>
    internal async void OnRead(object sender, RoutedEventArgs e) => await ReadRadio();

    /// <summary>
    /// Reads the whole radio inside Busy, then loads it into the session and reports how much was
    /// found.
    /// </summary>
    internal async Task ReadRadio()
    {
        await Busy("Чтение рации", async progress =>
        {
            var (image, info, radioSettings) = await Task.Run(() =>
            {
                // Opened with no port argument and disposed at the end of the worker lambda, so
                // the port is free again before the UI continues.
                using var link = RadioLink.Open();
                var info = link.ReadInfo();
                // Пока идёт чтение, рация показывает экран CPS.
                link.ShowCpsScreen();
                link.SaveRadioSettings();
                var image = new Codeplug.Image();
                // Progress is weighted by region length across all regions so the bar moves
                // evenly.
                int total = Codeplug.Image.All.Sum(r => r.Length);
                int done = 0;
                foreach (var region in Codeplug.Image.All)
                {
                    // Captured per region, because done has moved on by the time the report runs.
                    int before = done;
                    image.Set(region, link.ReadFlash(region.Address, region.Length,
                        new Progress<double>(p => progress.Report((before + p * region.Length) / total))), true);
                    done += region.Length;
                }
                // The book and logos are read after the flash regions and add no progress of their
                // own.
                image.SetArea(Codeplug.Image.BookArea, link.ReadBook(), true);
                image.SetArea(Codeplug.Image.LogoArea, link.ReadLogos(), true);
                // An older firmware may not answer for the settings: then there are none.
                List<Calrivik.Cps.Radio.RegistryEntry>? settings = null;
                // Settings that are absent leave radioSettings null for Session.Load.
                try { settings = link.ReadSettings(); } catch (IOException) { }
                link.CloseCpsScreen();
                return (image, info, settings);
            });
            ShowRadio(info);
            Session.Current.Load(image, "рация", radioSettings);
            var data = Session.Current.Codeplug!;
            // A radio with an empty codeplug gets a setup hint instead of the counts.
            if (data.WasErased)
                Status("В рации пока нет кодплана: задайте позывной и DMR ID, добавьте каналы и запишите");
            else
                Status($"Прочитано из рации: {data.Channels.Count} каналов, {data.Networks.Count} сетей, " +
                       $"{data.ContactList.Count} контактов, в справочнике {Session.Current.Book.Count}, " +
                       $"{Session.Current.Settings.Count} настроек");
        });
    }

    /// <summary>
    /// Writes only what differs from the radio, then applies changed settings and restarts the
    /// radio.
    /// </summary>
    private async void OnWrite(object sender, RoutedEventArgs e)
    {
        // Commit returns validation messages; if there are any, the first 15 are shown and nothing
        // is written.
        var problems = Session.Current.Commit();
        if (problems.Count > 0)
        {
            Message.Show(this, "Сначала исправьте", string.Join("\n", problems.Take(15)), MessageKind.Warning);
            return;
        }
        // The image and changed settings are taken on the UI thread before the worker starts.
        var edited = Session.Current.Image;
        var changedSettings = Session.Current.Settings.Where(s => s.Changed).ToList();
        await Busy("Запись в рацию", async progress =>
        {
            int written = await Task.Run(() =>
            {
                using var link = RadioLink.Open();
                link.ShowCpsScreen();
                // Read it fully and change it individually, so that everything we
                // have not changed stays as the radio has.
                var image = new Codeplug.Image();
                foreach (var region in Codeplug.Image.All)
                {
                    // The radio's current content is loaded first and the edits are laid over it,
                    // so only sectors that differ come back from ChangedSectors.
                    image.Set(region, link.ReadFlash(region.Address, region.Length), true);
                    image.Set(region, edited[region], false);
                }
                // The book and the logos are written only when the codeplug holds them;
                // otherwise the radio's stay.
                if (edited.GetArea(Codeplug.Image.BookArea) is not null)
                {
                    image.SetArea(Codeplug.Image.BookArea, link.ReadBook(), true);
                    image.SetArea(Codeplug.Image.BookArea, edited.GetArea(Codeplug.Image.BookArea), false);
                }
                if (edited.GetArea(Codeplug.Image.LogoArea) is not null)
                {
                    image.SetArea(Codeplug.Image.LogoArea, link.ReadLogos(), true);
                    image.SetArea(Codeplug.Image.LogoArea, edited.GetArea(Codeplug.Image.LogoArea), false);
                }
                var dirty = image.ChangedSectors().ToList();
                link.BeginWriting();
                for (int i = 0; i < dirty.Count; i++)
                {
                    link.WriteSector(dirty[i].Address, dirty[i].Data);
                    // Dividing by count + 1 leaves the last step for settings and the restart;
                    // three sectors report 0.25, 0.5 and 0.75.
                    progress.Report((i + 1.0) / Math.Max(1, dirty.Count + 1));
                }
                var adjusted = false;
                foreach (var s in changedSettings)
                    adjusted |= link.SetSetting(s.Info.Id, s.Value) == 2;
                // A value the radio adjusted is read back before the restart, so it is what gets kept.
                if (adjusted)
                    foreach (var held in link.ReadSettings())
                        foreach (var s in changedSettings) if (s.Info.Id == held.Id) s.Value = held.Value;
                // Runs after sectors and settings so the radio restarts with everything applied.
                link.ReloadAndRestart();
                return dirty.Count;
            });
            // Marking the image written, clearing the book flag and accepting settings happens
            // only after the worker succeeded; on failure the edits stay pending.
            edited.MarkWritten();
            Session.Current.BookEdited = false;
            foreach (var s in changedSettings) s.Accept();
            // With nothing changed the radio still restarts, and the status says it already
            // matched.
            Status(written == 0 && changedSettings.Count == 0
                ? "В рации уже всё так"
                : $"Записано: секторов {written}, настроек {changedSettings.Count}. Рация перезагружается");
        });
    }

    /// <summary>
    /// Opens a saved codeplug file, or treats a chosen Channels.csv as a folder export and imports
    /// it.
    /// </summary>
    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Кодплаг Волны (*.calrivik)|*.calrivik|Выгрузка CPS OpenGD77 (Channels.csv)|*.csv" };
        if (dlg.ShowDialog(this) != true) return;
        if (dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // The CSV names the files next to it, so the whole export has to be read together.
            ImportOpenGd77(Path.GetDirectoryName(dlg.FileName)!);
            return;
        }
        try
        {
            // Loading a file passes null settings, because files do not hold radio settings.
            Session.Current.Load(Codeplug.Image.Load(dlg.FileName), Path.GetFileName(dlg.FileName), null);
            Status($"Открыт файл {dlg.FileName}. Настройки рации в файле не хранятся, их читает «Прочитать из рации»");
        }
        catch (Exception ex)
        {
            Message.Show(this, "Файл не открылся", ex.Message, MessageKind.Error);
        }
    }

    /// <summary>
    /// Checks the folder, requires an open codeplug, asks for confirmation, then replaces its lists
    /// from the CSV files.
    /// </summary>
    private void ImportOpenGd77(string folder)
    {
        if (!OpenGd77Csv.IsExportFolder(folder))
        {
            Message.Show(this, "Это не выгрузка OpenGD77",
                "Нужна папка, куда CPS OpenGD77 сохранила Channels.csv, Zones.csv, Contacts.csv и TG_Lists.csv. " +
                "Выберите в ней Channels.csv.", MessageKind.Warning);
            return;
        }
        // CSV ложится в уже открытый кодплаг.
        var codeplug = Session.Current.Codeplug;
        // The import merges into an existing codeplug, so the radio must be read or a file opened
        // first.
        if (codeplug is null)
        {
            Message.Show(this, "Сначала прочитайте рацию",
                "Каналы из CSV лягут в кодплаг рации, а настройки и клавиши останутся её собственными. " +
                "Нажмите «Прочитать из рации», потом откройте CSV ещё раз.", MessageKind.Warning);
            return;
        }
        string[] names = ["Channels.csv", "Zones.csv", "Contacts.csv", "TG_Lists.csv"];
        // Only files that exist are listed in the question.
        var found = names.Where(f => File.Exists(Path.Combine(folder, f))).ToArray();
        if (!Message.Ask(this, "Заменить из OpenGD77?",
                $"Найдены {string.Join(", ", found)}. Каналы, сети, контакты и списки " +
                "групп из этих файлов заменят те, что сейчас в программе. В рацию ничего не уйдёт, " +
                "пока не нажмёте «Записать в рацию».", "Заменить", "Отмена"))
            return;
        OpenGd77Csv.Result res;
        try
        {
            res = OpenGd77Csv.Import(codeplug, folder);
        }
        catch (Exception ex)
        {
            Message.Show(this, "CSV не прочитался", ex.Message, MessageKind.Error);
            return;
        }
        // The session is told about the replacement only after a successful import.
        Session.Current.Replaced("OpenGD77 CSV");
        var parts = new List<string>();
        // Only non-negative counts go into the summary.
        if (res.Channels >= 0) parts.Add($"каналов {res.Channels}");
        if (res.Networks >= 0) parts.Add($"сетей {res.Networks}");
        if (res.Contacts >= 0) parts.Add($"контактов {res.Contacts}");
        if (res.TgLists >= 0) parts.Add($"списков групп {res.TgLists}");
        Status("Из OpenGD77: " + string.Join(", ", parts) + ". Проверьте и запишите в рацию");
        if (res.Problems.Count > 0)
        {
            // Up to 15 problems are shown; with 20, the dialog lists 15 and adds a line for the
            // other 5.
            string extra = res.Problems.Count > 15 ? $"\n…и ещё {res.Problems.Count - 15}" : "";
            Message.Show(this, "Перенесено с замечаниями", string.Join("\n", res.Problems.Take(15)) + extra,
                MessageKind.Warning);
        }
    }

    /// <summary>
    /// Validates like writing does, then saves the session image to a chosen file.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        var problems = Session.Current.Commit();
        if (problems.Count > 0)
        {
            Message.Show(this, "Сначала исправьте", string.Join("\n", problems.Take(15)), MessageKind.Warning);
            return;
        }
        var data = Session.Current.Codeplug!;
        // The suggested name is the callsign plus today's date, for example "R1ABC
        // 2024-05-01.calrivik".
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Кодплаг Волны (*.calrivik)|*.calrivik", FileName = $"{data.General.Callsign} {DateTime.Now:yyyy-MM-dd}.calrivik" };
        if (dlg.ShowDialog(this) == true)
        {
            try { Session.Current.Image.Save(dlg.FileName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Message.Show(this, "Файл не сохранился", ex.Message, MessageKind.Error);
                return;
            }
            Status($"Сохранено: {dlg.FileName}");
        }
    }
}
