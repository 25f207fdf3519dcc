/*
 * Edits the codeplug's contact list through a grid of ContactRow wrappers, and converts contact
 * files between formats without a radio. The rows mirror cp.ContactList sorted by Index. Refresh
 * rebuilds them, while add, delete and import change the list and the rows together, inserting
 * each new row at its sorted place. New contacts take the lowest free index, and an index of 0
 * means the radio is full. The two online sources add groups through BrandmeisterGroups.AddTo; the
 * server source also adds people to the session's book. The format box lists only writable formats
 * and supplies the target for both export and conversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.App.Pages;

/// <summary>Справочник контактов рации: список, импорт и экспорт форматов, конвертер без железа.</summary>
public partial class ContactsPage : UserControl, IPage
{
    private readonly MainWindow window;
    /// <summary>
    /// The grid's source. Its default view carries the text filter, but export reads this
    /// collection directly and so includes rows the filter hides.
    /// </summary>
    private readonly ObservableCollection<ContactRow> rows = new();

    public ContactsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        Grid.ItemsSource = rows;
        // Only writable formats are offered, because the chosen format is always used as a write
        // target. Each item's Tag holds the enum value that Format reads back.
        foreach (var format in Enum.GetValues<ContactFormat>().Where(ContactFormats.CanWrite))
            FormatBox.Items.Add(new ComboBoxItem
            { Content = ContactFormats.Title(format), Tag = format });
        FormatBox.SelectedIndex = 0;
    }

    private ContactFormat Format => (ContactFormat)((ComboBoxItem)FormatBox.SelectedItem).Tag;

    public void Refresh()
    {
        var cp = Session.Current.Codeplug;
        rows.Clear();
        // Without a codeplug the grid stays empty and disabled; file conversion still works.
        Grid.IsEnabled = cp is not null;
        if (cp is null)
        {
            Lead.Text = "Конвертировать файлы можно и без рации. Чтобы править контакты рации, " +
                        "прочитайте её или откройте файл кодплага.";
            return;
        }
        // Sorted by Index, which the position arithmetic of the inserts in OnAdd and OnImport
        // depends on.
        foreach (var c in cp.ContactList.OrderBy(c => c.Index)) rows.Add(new ContactRow(c));
        Counter();
    }

    private void Counter() =>
        Lead.Text = $"{rows.Count} из {CodeplugData.MaxContacts}. Группы и абоненты, " +
                    "которых видно по имени при вызове. В рации на имя 16 знаков.";

    /// <summary>Групповые разговоры России для BrandMeister; если сайт не ответил, берётся список,
    /// который есть в программе.</summary>
    private async void OnBrandmeister(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        if (cp is null)
        { Message.Show(window, "Нет кодплага", "Сначала прочитайте рацию или откройте файл кодплага.", MessageKind.Warning); return; }
        // Starts empty so the tuple assignment inside the busy callback has a value to overwrite.
        IReadOnlyList<(uint Id, string Name)> groups = Array.Empty<(uint, string)>();
        bool fresh = false;
        // A false result from Busy ends the handler before the codeplug is touched.
        if (!await window.Busy("Список групп BrandMeister", async p =>
                (groups, fresh) = await BrandmeisterGroups.GetRussiaAsync()))
            return;
        // added counts new contacts and skipped counts those that did not fit; the message treats
        // the rest of groups as already present.
        var (added, skipped) = BrandmeisterGroups.AddTo(cp, groups);
        Refresh();
        var source = fresh ? "Список взят с сайта BrandMeister."
                           : "Сайт BrandMeister не ответил, взят список, который есть в программе.";
        var overflow = skipped > 0 ? $" Не поместилось {skipped}: в рации до {CodeplugData.MaxContacts} контактов." : "";
        Message.Show(window, $"Добавлено групп: {added}",
            $"{source} Групп в нём {groups.Count}, остальные уже были в контактах.{overflow} " +
            "Чтобы группы оказались в рации, нажмите «Записать в рацию».", MessageKind.Info);
    }

    /// <summary>Группы и позывные, которые сервер публикует для DMRConnect: группы идут в контакты,
    /// позывные в справочник. Чтобы добавленные пришли в рацию, нажмите «Записать».</summary>
    private async void OnServer(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        if (cp is null)
        { Message.Show(window, "Нет кодплага", "Сначала прочитайте рацию или откройте файл кодплага.", MessageKind.Warning); return; }
        var address = Message.AskText(window, "Группы и позывные сервера",
            "Адрес сервера, как он записан в настройках сети, например dmr.example. " +
            "Список берётся там же, где его ищет DMRConnect.", "Загрузить");
        // A null or empty answer from AskText cancels the load.
        if (string.IsNullOrEmpty(address)) return;
        ServerContacts.Listing? listing = null;
        // The HTTP client has a 20-second timeout and lives only for this one request.
        if (!await window.Busy("Список сервера " + address, async p =>
            { using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
              listing = await ServerContacts.GetAsync(address, http); }))
            return;
        // A null listing covers both a server that publishes no list and one that did not answer.
        if (listing is null)
        {
            Message.Show(window, "Список не найден",
                "Сервер " + address + " не публикует список групп и позывных для DMRConnect, " +
                "или он сейчас не отвечает. Группы можно добавить вручную кнопкой " +
                "«Новый контакт» или файлом через «Импорт».", MessageKind.Warning);
            return;
        }
        var (added, skipped) = BrandmeisterGroups.AddTo(cp, listing.Groups);
        var peopleAdded = ServerContacts.AddTo(Session.Current.Book, listing.People);
        // The book is marked as edited only when at least one person was new.
        if (peopleAdded > 0) Session.Current.BookEdited = true;
        Refresh();
        var overflow = skipped > 0 ? $" Не поместилось {skipped}: в рации до {CodeplugData.MaxContacts} контактов." : "";
        Message.Show(window, $"Добавлено групп: {added}",
            $"У сервера {listing.Groups.Count} групп и {listing.People.Count} позывных. " +
            $"Новых групп в контактах {added}, новых позывных в справочнике {peopleAdded}, " +
            $"остальные уже были.{overflow} " +
            "Чтобы всё оказалось в рации, нажмите «Записать в рацию».", MessageKind.Info);
    }

    /// <summary>Первый свободный индекс контакта; 0, если мест в рации нет.</summary>
    private int FreeIndex() => Enumerable.Range(1, CodeplugData.MaxContacts)
                                         .FirstOrDefault(i => rows.All(r => r.Index != i));

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        var index = FreeIndex();
        // FreeIndex tries 1 to MaxContacts and returns the first index no row uses, or 0 when all
        // are taken. Nothing is added without a codeplug or when that 0 comes back.
        if (cp is null || index == 0) return;
        var contact = new Codeplug.Contact { Index = index, Name = "Новый", Number = 1, Type = CallType.Private };
        cp.ContactList.Add(contact);
        var row = new ContactRow(contact);
        // The count of rows with a smaller index is the position that keeps the rows sorted.
        // Example: with indexes 1, 2 and 4 present, the new contact gets 3; two rows precede it,
        // so it goes in at position 2, before 4.
        rows.Insert(rows.TakeWhile(r => r.Index < index).Count(), row);
        Grid.SelectedItem = row;
        Grid.ScrollIntoView(row);
        Counter();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        // A copy of the selection is walked, because removing rows also changes the grid's
        // selected items. Without a codeplug only the rows are removed.
        foreach (var row in Grid.SelectedItems.Cast<ContactRow>().ToList())
        {
            rows.Remove(row);
            cp?.ContactList.Remove(row.Model);
        }
        Counter();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        if (cp is null)
        { Message.Show(window, "Сначала рация или файл",
              "Контакты добавляются в кодплаг: прочитайте рацию или откройте файл кодплага.", MessageKind.Info); return; }
        var dialog = new OpenFileDialog { Filter = "Контакты (*.csv)|*.csv|Все файлы|*.*" };
        if (dialog.ShowDialog(window) != true) return;

        var notes = new List<string>();
        ContactFormat format;
        List<ContactRecord> records;
        // Read collects problems in notes and reports the format it detected through format.
        try { records = ContactFormats.Read(dialog.FileName, notes, out format); }
        catch (System.IO.InvalidDataException ex) { Message.Show(window, "Файл не прочитался", ex.Message, MessageKind.Warning); return; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Message.Show(window, "Файл не открылся", ex.Message + "\n\nЕсли он открыт в Excel, закройте его и попробуйте снова.", MessageKind.Warning); return; }

        var added = 0; var updated = 0; var overflow = 0;
        foreach (var record in records)
        {
            // A record matches an existing contact by number and call type together; a match takes
            // only the record's name and keeps its index. Contacts added earlier in this loop can
            // also be matched by later records.
            var same = rows.FirstOrDefault(r => r.Number == record.Id && r.Model.Type == record.Type);
            if (same is not null) { same.Name = record.RadioName; updated++; continue; }
            var index = FreeIndex();
            // Once the radio is full, a new record counts as overflow; later ones may still update.
            if (index == 0) { overflow++; continue; }
            var contact = record.ToRadio(index);
            cp.ContactList.Add(contact);
            rows.Insert(rows.TakeWhile(r => r.Index < index).Count(), new ContactRow(contact));
            added++;
        }
        Counter();
        window.Status($"Импорт из «{ContactFormats.Title(format)}»: добавлено {added}, обновлено {updated}"
                      + (overflow > 0 ? $", не поместилось {overflow}" : ""));
        if (notes.Count > 0 || overflow > 0)
        {
            // At most 12 notes are shown, with the overflow line put first, so the message has up
            // to 13 lines.
            var show = notes.Take(12).ToList();
            if (overflow > 0) show.Insert(0, $"В рацию помещается {CodeplugData.MaxContacts} контактов, {overflow} не вошли.");
            Message.Show(window, "Прочиталось не всё", string.Join("\n", show), MessageKind.Warning);
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        var format = Format;
        // One format has its own default file name, and the others share a common one.
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = format == ContactFormat.Fototec ? "user.csv" : "Контакты.csv"
        };
        if (dialog.ShowDialog(window) != true) return;
        // Every row is written in collection order, whatever the filter shows.
        try { ContactFormats.Write(rows.Select(r => ContactRecord.FromRadio(r.Model)), dialog.FileName, format); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Message.Show(window, "Файл не сохранился", ex.Message + "\n\nЕсли он открыт в Excel, закройте его и попробуйте снова.", MessageKind.Warning); return; }
        window.Status($"Сохранено {rows.Count} контактов в формате «{ContactFormats.Title(format)}»: {dialog.FileName}");
    }

    /// <summary>Перевод файла контактов из одного формата в выбранный, без рации.</summary>
    private void OnConvert(object sender, RoutedEventArgs e)
    {
        var pick = new OpenFileDialog
        { Filter = "Контакты (*.csv)|*.csv|Все файлы|*.*", Title = "Какой файл перевести" };
        if (pick.ShowDialog(window) != true) return;
        var notes = new List<string>();
        // Reading, asking for the target and writing all sit in one try, so a write failure shows
        // the same file-open message as a read failure.
        try
        {
            // source receives the detected input format, which is used only in the status line.
            var records = ContactFormats.Read(pick.FileName, notes, out var source);
            var target = Format;
            // The proposed name is the input file's name, a dash, and the first word of the target
            // title. Example: converting club.csv to a format titled "Alpha list" proposes "club -
            // Alpha.csv".
            var save = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                Title = "Куда сохранить в формате «" + ContactFormats.Title(target) + "»",
                FileName = System.IO.Path.GetFileNameWithoutExtension(pick.FileName) + " - "
                           + ContactFormats.Title(target).Split(' ')[0] + ".csv"
            };
            // Cancelling the save also skips the notes message.
            if (save.ShowDialog(window) != true) return;
            ContactFormats.Write(records, save.FileName, target);
            window.Status(records.Count + " контактов: «" + ContactFormats.Title(source) + "» → «"
                          + ContactFormats.Title(target) + "», " + save.FileName);
            if (notes.Count > 0)
                Message.Show(window, "Часть строк пропущена", string.Join("\n", notes.Take(12)), MessageKind.Warning);
        }
        catch (System.IO.InvalidDataException ex)
        { Message.Show(window, "Файл не прочитался", ex.Message, MessageKind.Warning); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Message.Show(window, "Файл не открылся", ex.Message + "\n\nЕсли он открыт в Excel, закройте его и попробуйте снова.", MessageKind.Warning); }
    }

    private void OnFilter(object sender, TextChangedEventArgs e)
    {
        var text = Filter.Text.Trim();
        // Trimmed empty text removes the filter. Otherwise a row stays when its name contains the
        // text, ignoring case under the current culture, or when its number's decimal digits do.
        // Example: "25" keeps both 25 and 2501.
        System.Windows.Data.CollectionViewSource.GetDefaultView(rows).Filter = text.Length == 0
            ? null
            : o => o is ContactRow r && (r.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                          || r.Number.ToString().Contains(text));
    }
}
