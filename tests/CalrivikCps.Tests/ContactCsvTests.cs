/*
 * Checks the semicolon CSV of digital contacts and the packed contact book. Export and Import must
 * round-trip names that hold the separator and quotes; Import reports bad rows into the caller's
 * list and drops only some of them. The book builder and parser must agree, with later entries
 * taking precedence, and Problem reports the limits a radio enforces.
 */
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.Tests;

public class ContactCsvTests
{
    [Fact]
    public void ExportThenImportGivesTheSameContacts()
    {
        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp);
        // A name holding both the separator and quotes, which the export has to quote for the
        // import to read it back intact.
        cp.ContactList[0].Name = "Группа; \"ТГ\"";
        // An all-call contact with the largest 24-bit ID and a timeslot override of 2, to check
        // the extreme values also survive.
        cp.ContactList.Add(new Contact { Index = 5, Name = "Все", Number = 16777215, Type = CallType.All, TimeslotOverride = 2 });
        var path = Path.GetTempFileName();
        ContactCsv.Export(cp.ContactList, path);
        var problems = new List<string>();

        var back = ContactCsv.Import(path, problems);
        File.Delete(path);

        Assert.Empty(problems);
        Assert.Equal(cp.ContactList.Select(c => (c.Index, c.Name, c.Number, c.Type, c.TimeslotOverride)),
            back.Select(c => (c.Index, c.Name, c.Number, c.Type, c.TimeslotOverride)));
    }

    [Fact]
    public void ImportReportsBadRowsAndCutsLongNames()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, ["Номер;Имя;ID;Тип;Слот", "1;Ок", "2;Ноль;0", "x;Очень длинное имя группы;2501;private;3", "4;日本;2502"]);
        var problems = new List<string>();

        var back = ContactCsv.Import(path, problems);
        File.Delete(path);

        // Four problems: the row with too few fields, the zero ID, the over-long name and
        // characters outside code page 1251.
        Assert.Equal(4, problems.Count); // мало полей, ID 0, длинное имя, знаки вне 1251
        // The first two rows are dropped; "x" becomes index 0, the name is cut to 16 characters
        // and the invalid slot 3 becomes 0 without a report.
        Assert.Equal((0, "Очень длинное им", CallType.Private, (byte)0),
            (back[0].Index, back[0].Name, back[0].Type, back[0].TimeslotOverride));
        // The long-name row and the row with 日本 are both kept despite being reported.
        Assert.Equal(2, back.Count);
    }

    [Fact]
    public void BookBuildsAndParsesWithLastEditWinning()
    {
        var entries = SampleCodeplug.Book.Append(new BookEntry { Id = 2509992, Callsign = "N0CAL9", Name = "Иван Петрович" })
            .Append(new BookEntry { Id = 0, Callsign = "NOID" });

        // The entry with ID 0 is left out of the book.
        var book = ContactBook.Build(entries);
        var back = ContactBook.Parse(book);

        // The book is one 4096-byte block and holds three entries, returned in ascending ID order.
        Assert.Equal(4096, book.Length);
        Assert.Equal(3, ContactBook.CountIn(book));
        Assert.Equal([2509980u, 2509990u, 2509992u], back.Select(e => e.Id));
        // The entry for 2509992 comes back with exactly the appended fields, its empty City
        // included.
        Assert.Equal(("N0CAL9", "Иван Петрович", ""), (back[2].Callsign, back[2].Name, back[2].City));
        Assert.Equal(("N0CAL3", "Николай Иванович", "Якутск", "по вечерам на 145.500"),
            (back[0].Callsign, back[0].Name, back[0].City, back[0].Note));
        // A block of 0xFF bytes is not a book, so CountIn returns -1 rather than a count.
        Assert.Equal(-1, ContactBook.CountIn(Enumerable.Repeat((byte)0xFF, 32).ToArray()));
        Assert.Empty(ContactBook.Parse(null));
    }

    [Fact]
    public void BookProblemCountsEncodedBytesAndUnshownChars()
    {
        // Ten characters is the callsign's limit; the eleventh fails.
        Assert.Equal("", ContactBook.Problem(new BookEntry { Id = 1, Callsign = "ABCDEFGHIJ" }));
        Assert.Equal("Позывной: не длиннее 10 знаков", ContactBook.Problem(new BookEntry { Id = 1, Callsign = "ABCDEFGHIJK" }));
        // Characters the radio can't show are a problem of their own, separate from length.
        Assert.Equal("Город: символы, которых рация не покажет", ContactBook.Problem(new BookEntry { Id = 1, City = "東京" }));
        // IDs are 24-bit, so 16777216 is just out of range.
        Assert.Equal("ID от 1 до 16777215", ContactBook.Problem(new BookEntry { Id = 16777216 }));
    }
}
