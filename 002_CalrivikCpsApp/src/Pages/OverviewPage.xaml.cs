/*
 * Shows what the connected radio reports and a summary of the loaded codeplug, and lets the user
 * edit the callsign and DMR ID in place. It also runs three radio actions outside the codeplug
 * data: full wipe, clock sync and voice pack upload. Refresh raises the filling flag while it
 * writes the text boxes, so OnOwnerChanged does not copy them back. Each action opens its own
 * RadioLink inside Task.Run under window.Busy and sets the status line only when Busy returns
 * true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.App.Pages;

/// <summary>Обзор рации: за кого она себя выдаёт, позывной и кнопки, которые не относятся к данным.</summary>
public partial class OverviewPage : UserControl, IPage
{
    private readonly MainWindow window;
    /// <summary>
    /// Set only for the duration of Refresh, to tell programmatic text updates apart from typing.
    /// </summary>
    private bool filling;

    public OverviewPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
    }

    public void Refresh()
    {
        var session = Session.Current;
        filling = true;
        CallsignBox.IsEnabled = DmrIdBox.IsEnabled = session.HasData;
        // The radio actions need a reported firmware version, not just loaded data.
        WipeButton.IsEnabled = session.Radio?.Version != null;
        VoiceButton.IsEnabled = session.Radio?.Version != null;
        ClockButton.IsEnabled = session.Radio?.Version != null;

        if (session.Radio != null)
        {
            RadioTitle.Text = FirmwareVariant.Name(session.Radio.Version) + " с Волной";
            // When the radio reported no version, only the build commit and date are shown.
            RadioLine.Text = session.Radio.Version != null
                ? $"Версия {session.Radio.Version}, сборка {session.Radio.Commit} от {Date(session.Radio.Built)}"
                : $"Сборка {session.Radio.Commit} от {Date(session.Radio.Built)}";
        }

        var codeplug = session.Codeplug;
        if (codeplug != null)
        {
            CallsignBox.Text = codeplug.General.Callsign;
            DmrIdBox.Text = codeplug.General.DmrId.ToString();
            Summary.Text =
                $"Откуда: {session.Source}\n" +
                $"Каналы: {codeplug.Channels.Count} из {CodeplugData.MaxChannels}\n" +
                $"Сети: {codeplug.Networks.Count} из {CodeplugData.MaxNetworks}\n" +
                $"Контакты: {codeplug.ContactList.Count} из {CodeplugData.MaxContacts}\n" +
                $"Клавиши: {(session.Keys.FromRadio ? "свои назначения" : "заводские")}\n" +
                $"Настройки рации: {(session.Settings.Count > 0 ? session.Settings.Count.ToString() : "не прочитаны")}";
        }

        filling = false;
    }

    private async void OnWipe(object sender, RoutedEventArgs e)
    {
        // Two confirmations in a row. Cancelling either one returns before any link is opened.
        if (!Message.Ask(window, "Стереть всё в рации?",
            "Из рации уйдут каналы, сети, контакты, списки групп, справочник, сообщения, назначения клавиш, позывной, DMR ID и все настройки. Калибровка останется. Если что-то из этого понадобится потом, сначала прочитайте рацию и сохраните файл.",
            "Стереть", "Отмена"))
            return;

        if (!Message.Ask(window, "Точно стереть?", "Вернуть стёртое можно только из сохранённого файла.",
            "Да, стереть всё", "Отмена"))
            return;

        if (await window.Busy("Полный сброс", async progress => await Task.Run(() =>
        {
            // The link is disposed as soon as the wipe command returns, before the status line is
            // set.
            using var link = RadioLink.Open();
            link.FactoryWipe();
        })))
            window.Status("Рация стирает всё и перезапустится сама. Потом выберите в ней язык и запишите новые каналы.");
    }

    private async void OnClock(object sender, RoutedEventArgs e)
    {
        if (await window.Busy("Время с компьютера", async progress => await Task.Run(() =>
        {
            using var link = RadioLink.Open();
            // The radio is sent UTC, while the status line shows the computer's local time.
            link.SetClock(DateTimeOffset.UtcNow);
        })))
            window.Status($"В рации время компьютера, {DateTime.Now:HH:mm:ss}");
    }

    private async void OnVoice(object sender, RoutedEventArgs e)
    {
        string? version = Session.Current.Radio?.Version;
        // Stops before opening a link when the firmware cannot read the pack. The message shows
        // only the first space-separated word of the version.
        if (!VoicePack.FirmwareReads(version))
        {
            Message.Show(window, "Сначала обновите прошивку",
                $"В рации Волна {version?.Split(' ')[0]}, а русскую озвучку читает Волна {VoicePack.FirstFirmware} и новее. Обновите прошивку на странице «Прошивка» и запишите озвучку ещё раз.",
                MessageKind.Warning);
            return;
        }

        if (await window.Busy("Запись озвучки", async progress => await Task.Run(() =>
        {
            using var link = RadioLink.Open();
            // VoicePack.Russian picks the pack for this firmware version, and Write reports its
            // progress through the Busy callback.
            VoicePack.Write(link, VoicePack.Russian(version), progress);
        })))
            window.Status("Озвучка записана, рация перезапускается и через несколько секунд заговорит");
    }

    /// <summary>
    /// Treats the build stamp as yyyyMMddHHmm. Characters 0 to 3 become the year, 4 to 5 the month,
    /// 6 to 7 the day and 8 to 11 the time, printed as dd.MM.yyyy HH:mm. A string shorter than 12
    /// characters is returned unchanged.
    /// </summary>
    private static string Date(string built) =>
        built.Length >= 12 ? $"{built[6..8]}.{built[4..6]}.{built[..4]} {built[8..10]}:{built[10..12]}" : built;

    private void OnOwnerChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores updates made by Refresh and any change while no codeplug is loaded.
        if (filling || Session.Current.Codeplug is not { } codeplug)
            return;
        // Both fields are written on every change in either box, and the callsign is stored
        // trimmed and in upper case.
        codeplug.General.Callsign = CallsignBox.Text.Trim().ToUpperInvariant();
        // Text that is not a valid unsigned number, such as an empty box, a minus sign or a value
        // above uint.MaxValue, stores 0.
        codeplug.General.DmrId = uint.TryParse(DmrIdBox.Text.Trim(), out uint id) ? id : 0;
    }
}
