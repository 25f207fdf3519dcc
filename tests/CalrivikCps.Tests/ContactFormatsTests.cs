/*
 * Checks the contact file formats that can be written: each must be written, read back with its
 * format detected, and written again to an identical file. Reading fails outright for a file in no
 * known format, and rows of a RadioID user CSV that can't be used become notes instead of
 * contacts.
 */
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.Tests;

public class ContactFormatsTests
{
    [Fact]
    public void EveryWritableFormatGoesOutAndBackAndIsRecognised()
    {
        // One private and one group record, with quotes and a comma in the remarks to test each
        // format's escaping.
        var records = new List<ContactRecord>
        {
            new() { Id = 2500001, Callsign = "R1ABC", Name = "Иван Петров", City = "Москва", Country = "Russia", Remarks = "a, \"b\"" },
            new() { Id = 2501, Type = CallType.Group, Name = "Russia", TimeslotOverride = 2 },
        };
        var a = Path.GetTempFileName();
        var b = Path.GetTempFileName();
        foreach (var format in Enum.GetValues<ContactFormat>().Where(ContactFormats.CanWrite))
        {
            ContactFormats.Write(records, a, format);
            var notes = new List<string>();

            var back = ContactFormats.Read(a, notes, out var found);
            // Writing what was read back gives the second file that is compared against the first.
            ContactFormats.Write(back, b, format);

            Assert.Equal(format, found);
            // With a byte-order mark, so that Excel reads the Cyrillic.
            Assert.Equal("\uFEFF"u8.ToArray(), File.ReadAllBytes(a)[..3]);
            Assert.Empty(notes);
            Assert.Equal(records.Select(r => (r.Id, r.RadioName)), back.Select(r => (r.Id, r.RadioName)));
            // Whatever the format holds survives: a second write gives the same file.
            Assert.Equal(File.ReadAllText(a), File.ReadAllText(b));
        }
        File.Delete(a);
        File.Delete(b);
    }

    [Fact]
    public void FileInNoKnownFormatIsRefused()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, ["Имя,Номер", "Иван,2500001"]);

        // A header no format recognises is rejected with an exception rather than read as an empty
        // list.
        Assert.Throws<InvalidDataException>(() => ContactFormats.Read(path, new List<string>(), out _));
        File.Delete(path);
    }

    [Fact]
    public void RadioIdUserCsvIsRead()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, ["RADIO_ID,CALLSIGN,FIRST_NAME,LAST_NAME,CITY,STATE,COUNTRY",
            "2500001,R1ABC,Ivan,Petrov,Moscow,Moscow,Russia", "x,R1XYZ,Petr,,Tver,,Russia", "2500002,R1DEF"]);
        var notes = new List<string>();

        var back = ContactFormats.Read(path, notes, out var format);
        File.Delete(path);

        Assert.Equal(ContactFormat.RadioId, format);
        // The row whose ID is "x" and the row with only two fields are reported and skipped.
        Assert.Equal(2, notes.Count); // ID не число, мало полей
        var r = Assert.Single(back);
        // FIRST_NAME and LAST_NAME are joined with a space, and RadioID users come back as private
        // calls.
        Assert.Equal((2500001u, "R1ABC", "Ivan Petrov", "Moscow", "Russia", CallType.Private),
            (r.Id, r.Callsign, r.Name, r.City, r.Country, r.Type));
    }
}
