/*
 * Lets the user edit the radio's contact book, a list of DMR ID entries that is separate from the
 * codeplug's callable contacts. The grid shows rows, an observable collection of BookRow wrappers,
 * and each add, delete, clear or import changes both rows and Session.Current.Book, then sets the
 * session's BookEdited flag. Refresh rebuilds rows from the session and must run whenever the
 * session's data changes. Imports come from a chosen file or from the downloaded RadioID feed and
 * pass through one shared path that filters records, trims fields to size and merges them by ID.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Calrivik.Cps.Contacts;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App.Pages;

public partial class BookPage : UserControl, IPage
{
    private const int BookSize = ContactBook.MaxEntries;

    private readonly MainWindow window;

    private readonly ObservableCollection<BookRow> rows = [];

    public BookPage(MainWindow window)
    {
        this.window = window;

        InitializeComponent();

        Grid.ItemsSource = rows;

        // Keeps the count text current after every add, remove or clear, including each step while
        // Refresh rebuilds the list.
        rows.CollectionChanged += (_, _) => Counter();
    }

    public void Refresh()
    {
        rows.Clear();

        // With no loaded data the whole page is disabled, and the loop below adds nothing if the
        // book is empty.
        IsEnabled = Session.Current.HasData;

        foreach (var e in Session.Current.Book.OrderBy(e => e.Id))
        {
            rows.Add(new BookRow(e));
        }

        Counter();
    }

    private void Counter() => Lead.Text = Session.Current.HasData ?
        $"{rows.Count} из {BookSize}. Кто стоит за DMR ID: при вызове рация покажет позывной, имя, город и заметку, кириллица работает. Это отдельно от контактов кодплага, которым звонят." :
        "Прочитайте рацию или откройте файл кодплага.";

    private void Edited() => Session.Current.BookEdited = true;

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // The book cannot hold more than BookSize entries, so the button does nothing at the
        // limit.
        if (rows.Count >= BookSize)
        {
            return;
        }

        var entry = new BookEntry
        { Id = 0, Callsign = "", Name = "" };

        Session.Current.Book.Add(entry);

        var r = new BookRow(entry);

        rows.Add(r);

        Edited();

        // Selects the new row and opens its first column for editing, so the user can type the ID
        // straight away.
        Grid.SelectedItem = r;

        Grid.ScrollIntoView(r);

        Grid.CurrentCell = new DataGridCellInfo(r, Grid.Columns[0]);

        Grid.BeginEdit();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing a row from the grid's source also changes
        // SelectedItems during the loop.
        foreach (BookRow r in Grid.SelectedItems.Cast<BookRow>().ToList())
        {
            rows.Remove(r);

            Session.Current.Book.Remove(r.Model);
        }

        Edited();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // The confirmation is skipped when the list is empty, since there is nothing to clear.
        if (rows.Count == 0 || !Message.Ask(window, "Очистить справочник?", $"Уйдут все {rows.Count} записей. В рации справочник очистится при записи.",
            "Очистить", "Отмена"))
        {
            return;
        }

        rows.Clear();
        Session.Current.Book.Clear();

        Edited();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        if (!Session.Current.HasData)
        {
            return;
        }

        var dialog = new OpenFileDialog { Filter = "Контакты (*.csv)|*.csv|Все файлы|*.*" };

        if (dialog.ShowDialog(window) != true)
        {
            return;
        }

        ImportFile(dialog.FileName);
    }

    private async void OnRadioId(object sender, RoutedEventArgs e)
    {
        if (!Session.Current.HasData)
        {
            return;
        }

        // An empty filter defaults to Russia so the large downloaded feed is narrowed before it is
        // merged.
        if (ImportFilter.Text.Trim().Length == 0)
        {
            ImportFilter.Text = "Russia";
        }

        string? path = null;

        // Stops if Busy reports failure or the download produced no path.
        if (!await window.Busy("Скачиваю базу RadioID", async p => path = await RadioIdFeed.GetAsync(p)) || path is null)
        {
            return;
        }

        ImportFile(path);
    }

    private void ImportFile(string file)
    {
        var problems = new List<string>();

        List<ContactRecord> all;
        ContactFormat format;

        try
        {
            all = ContactFormats.Read(file, problems, out format);
        }
        catch (InvalidDataException ex)
        {
            // A file whose contents cannot be parsed is reported separately from a file that
            // cannot be opened.
            Message.Show(window, "Файл не прочитался", ex.Message, MessageKind.Warning);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Show(window, "Файл не открылся", ex.Message + "\n\nЕсли он открыт в Excel, закройте его и попробуйте снова.", MessageKind.Warning);
            return;
        }

        var only = ImportFilter.Text.Trim();

        // Keeps only private-call records with a nonzero ID. A nonempty filter matches country,
        // state or city anywhere in the text, but only the start of the callsign, so a filter of
        // Russia keeps a record whose Country is Russia.
        var people = all
            .Where(r => r.Type == CallType.Private && r.Id != 0)
            .Where(r => only.Length == 0 || r.Country.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
                r.State.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
                r.City.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
                r.Callsign.StartsWith(only, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Keyed by ID so a later record with the same ID updates the row added earlier in this
        // import instead of adding a duplicate. Of two rows with one ID, such as two new rows left
        // at ID 0, the first is kept.
        var exists = rows.DistinctBy(r => r.Model.Id).ToDictionary(r => r.Model.Id);

        var added = 0;
        var updated = 0;
        var dropped = 0;

        foreach (var record in people)
        {
            // The record is trimmed to the field limits before it either fills an existing row or
            // becomes a new entry.
            var entry = Fit(BookEntry.From(record));

            if (exists.TryGetValue(record.Id, out var existing))
            {
                existing.Fill(entry);

                updated++;
            }
            else
            {
                if (rows.Count >= BookSize)
                {
                    // Only this record is dropped; later ones may still update an existing ID.
                    dropped++;

                    continue;
                }

                Session.Current.Book.Add(entry);

                var r = new BookRow(entry);

                rows.Add(r);

                exists[entry.Id] = r;

                added++;
            }
        }

        Edited();

        // The not-fitted count appears only when at least one record was dropped.
        window.Status($"Импорт из «{ContactFormats.Title(format)}»: добавлено {added}, дополнено {updated}" + (dropped > 0 ? $", не поместилось {dropped}" : ""));

        // A warning about the size limit takes priority over the list of skipped lines, which
        // shows at most the first 12 problems.
        if (dropped > 0)
        {
            Message.Show(window, "Поместилось не всё", $"В справочник входит {BookSize} записей, {dropped} не вошли. " +
                "Для большого user.csv впишите в поле рядом с «Импорт» страну, область или город, например Russia, и импортируйте снова.",
                MessageKind.Warning);
        }
        else if (problems.Count > 0)
        {
            Message.Show(window, "Часть строк пропущена", string.Join("\n", problems.Take(12)), MessageKind.Warning);
        }
    }

    /// <summary>
    /// Changes the entry in place and returns the same object, with each text field cut to its byte
    /// limit.
    /// </summary>
    private static BookEntry Fit(BookEntry e)
    {
        static string Cut(string s, int max)
        {
            s = s.Trim();

            // Characters are removed from the end one at a time until the encoded length fits. For
            // example, a name that encodes to 34 bytes loses trailing characters until it is at
            // most 30.
            while (Text.Bytes(s).Length > max)
            {
                s = s[..^1];
            }

            return s;
        }

        e.Callsign = Cut(e.Callsign, 10);
        e.Name = Cut(e.Name, 30);
        e.City = Cut(e.City, 20);
        e.Note = Cut(e.Note, 32);

        return e;
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Справочник.csv" };

        if (dialog.ShowDialog(window) != true)
        {
            return;
        }

        try
        {
            // Writes every row in list order in the Radioddity CSV layout, even rows that the
            // search filter currently hides.
            ContactFormats.Write(rows.Select(r => r.Model.ToRecord()), dialog.FileName, ContactFormat.Radioddity);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Show(window, "Файл не сохранился", ex.Message + "\n\nЕсли он открыт в Excel, закройте его и попробуйте снова.", MessageKind.Warning);
            return;
        }

        window.Status($"Сохранено {rows.Count} записей: {dialog.FileName}");
    }

    private void OnFilter(object sender, TextChangedEventArgs e)
    {
        var only = Filter.Text.Trim();

        // A null filter shows all rows. The ID is matched as decimal text, so 250 finds ID
        // 2501234.
        CollectionViewSource.GetDefaultView(rows).Filter = only.Length == 0 ? null : o => o is BookRow r &&
            (r.Callsign.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
             r.Name.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
             r.City.Contains(only, StringComparison.CurrentCultureIgnoreCase) ||
             r.Model.Id.ToString().Contains(only));
    }
}
