/*
 * Reads and writes contact lists in the CSV layouts of several other programs, working out which
 * layout a file uses from its header row alone. The Formats table pairs each layout with a display
 * title and its exact column list. Read matches the header against that table, hands the program's
 * own layout to ContactCsv, and for every other layout maps each cell to a ContactRecord field by
 * lower-cased column name through Set. Write goes the other way: it emits the table's header and
 * fills each column through Get, using the same column names.
 */
using System.Text;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Contacts;

/// <summary>Файлы контактов других CPS и списков: формат узнаётся по строке заголовка, столбцы те же, что у них.</summary>
public static class ContactFormats
{
    /// <summary>Название для людей и заголовок файла: столбцы через запятую.</summary>
    private static readonly Dictionary<ContactFormat, (string Title, string Columns)> Formats = new()
    {
        [ContactFormat.Calrivik] = ("Волна CPS", "Номер,Имя,ID,Тип,Слот"),
        [ContactFormat.OpenGd77] = ("OpenGD77 CPS", "Contact Name,ID,ID Type,TS Override"),
        [ContactFormat.AnyTone] = ("AnyTone CPS", "No.,Radio ID,Name,Call Type,Call Alert"),
        [ContactFormat.Tyt] = ("TYT CPS", "Contact Name,Call Type,Call ID,Call Receive Tone"),
        [ContactFormat.RadioId] = ("RadioID user.csv", "RADIO_ID,CALLSIGN,FIRST_NAME,LAST_NAME,CITY,STATE,COUNTRY"),
        [ContactFormat.DigitalList] = ("DigitalContactList AnyTone", "No.,Radio ID,Callsign,Name,City,State,Country,Remarks,Call Type,Call Alert"),
        [ContactFormat.Motorola] = ("Motorola CPS", "Contact Name,Call ID,Call Type"),
        [ContactFormat.Radioddity] = ("Radioddity CPS", "No.,ID,Repeater,Name,City,Province,Country,Remark,Type,Alert Call"),
        [ContactFormat.Fototec] = ("Fototec user.csv", "Radio ID,Callsign,Name,City,State,Country,Remarks"),
    };

    /// <summary>
    /// The Dictionary indexer throws KeyNotFoundException for a format that has no entry in
    /// Formats.
    /// </summary>
    public static string Title(ContactFormat format) => Formats[format].Title;

    /// <summary>Базу RadioID только скачивают, в её виде не сохраняем.</summary>
    public static bool CanWrite(ContactFormat format) => format != ContactFormat.RadioId;

    /// <summary>
    /// Lines that cannot be used are skipped and described in notes rather than thrown; only an
    /// unrecognised header throws.
    /// </summary>
    public static List<ContactRecord> Read(string path, List<string> notes, out ContactFormat format)
    {
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        var head = ContactCsv.Split(lines.Length > 0 ? lines[0].Trim() : "");
        // The header line alone tells the formats apart: every one has its own set of columns.
        var found = Formats.Where(f => f.Value.Columns.Split(',').SequenceEqual(head, StringComparer.OrdinalIgnoreCase)).ToList();
        // The exception message lists the title of every known format so the user can see which
        // headers are accepted.
        if (found.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)}: это не список контактов известного вида, " +
                "первая строка должна быть заголовком столбцов, как у " + string.Join(", ", Formats.Values.Select(f => f.Title)));
        }
        // The column lists in Formats all differ, so at most one entry can match.
        format = found[0].Key;
        if (format == ContactFormat.Calrivik)
        {
            // The program's own layout is read by ContactCsv.Import and only then converted to
            // ContactRecord.
            return ContactCsv.Import(path, notes).Select(ContactRecord.FromRadio).ToList();
        }

        // The header was matched ignoring case, but Set and Get compare against lower-case
        // literals, so the keys are lowered here.
        var keys = head.Select(c => c.ToLowerInvariant()).ToArray();
        var result = new List<ContactRecord>();
        // Row 0 is the header. r + 1 is the line number as the user counts it, so lines[1] is
        // reported as "строка 2".
        for (int r = 1; r < lines.Length; r++)
        {
            if (lines[r].Trim().Length == 0)
            {
                continue;
            }
            var f = ContactCsv.Split(lines[r].Trim());
            // Rows with extra cells are accepted and the extra cells ignored; rows with too few
            // cells are skipped.
            if (f.Count < keys.Length)
            {
                notes.Add($"строка {r + 1}: мало полей");
                continue;
            }
            var record = new ContactRecord();
            for (int c = 0; c < keys.Length; c++)
            {
                Set(record, keys[c], f[c]);
            }
            // Set stores 0 when the ID does not parse, so this one check rejects text, empty cells
            // and zero, as well as values above MaxDmrId.
            if (record.Id is 0 or > CodeplugData.MaxDmrId)
            {
                // Quotes the raw text from the ID column so the note shows what was actually in
                // the file.
                notes.Add($"строка {r + 1}: ID \"{f[Array.FindIndex(keys, IsId)]}\" не число от 1 до 16777215");
                continue;
            }
            // A radio's contact list holds the name as the radio shows it, callsign first.
            result.Add(Radio(keys) ? ContactRecord.FromRadio(record.ToRadio(0)) : record);
        }
        return result;
    }

    /// <summary>
    /// Only the program's own layout is routed to ContactCsv.Export, with radio indices numbered
    /// from 1.
    /// </summary>
    public static void Write(IEnumerable<ContactRecord> records, string path, ContactFormat format)
    {
        if (format == ContactFormat.Calrivik)
        {
            ContactCsv.Export(records.Select((r, i) => r.ToRadio(i + 1)), path);
            return;
        }
        var columns = Formats[format].Columns.Split(',');
        var keys = columns.Select(c => c.ToLowerInvariant()).ToArray();
        // AnyTone CPS quotes every cell, the others only where needed.
        Func<string, string> cell = format is ContactFormat.AnyTone or ContactFormat.DigitalList
            ? s => "\"" + s.Replace("\"", "\"\"") + "\"" : ContactCsv.Quote;
        // The header row also goes through cell, so AnyTone headers are quoted in the same way as
        // the data.
        var sb = new StringBuilder().AppendLine(string.Join(",", columns.Select(cell)));
        // n numbers the rows from 1 for the "No." column.
        var n = 0;
        foreach (var r in records)
        {
            n++;
            // Radio(keys) chooses RadioName for the name column when the layout has no callsign
            // column.
            sb.AppendLine(string.Join(",", keys.Select(k => cell(Get(r, k, n, Radio(keys), format == ContactFormat.OpenGd77)))));
        }
        // With a BOM, as ContactCsv.Export writes, so that Notepad and Excel see Unicode.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>Без столбца позывного это список контактов рации, а не база абонентов.</summary>
    private static bool Radio(string[] keys) => !keys.Contains("callsign") && !keys.Contains("repeater");

    /// <summary>
    /// These are the ID column names used by the different layouts in Formats.
    /// </summary>
    private static bool IsId(string key) => key is "radio id" or "radio_id" or "id" or "call id";

    /// <summary>
    /// Any column without a case here, such as "no." or "call alert", is read but not stored.
    /// </summary>
    private static void Set(ContactRecord r, string key, string v)
    {
        switch (key)
        {
            case var k when IsId(k): r.Id = uint.TryParse(v, out var id) ? id : 0; break;
            case "callsign" or "repeater": r.Callsign = v; break;
            // FIRST_NAME and LAST_NAME of RadioID make one name.
            case "name" or "contact name" or "first_name" or "last_name": r.Name = (r.Name + " " + v).Trim(); break;
            case "city": r.City = v; break;
            case "state" or "province": r.State = v; break;
            case "country": r.Country = v; break;
            case "remarks" or "remark": r.Remarks = v; break;
            // This is a prefix match, so "Group" and "Group Call" both give Group, and "All" and
            // "AllCall" both give All. Anything else, including an empty cell, gives Private.
            case "call type" or "id type" or "type":
                r.Type = v.StartsWith("group", StringComparison.OrdinalIgnoreCase) ? CallType.Group
                    : v.StartsWith("all", StringComparison.OrdinalIgnoreCase) ? CallType.All : CallType.Private;
                break;
            // Only 1 and 2 are kept; "Disabled" or any other text gives 0.
            case "ts override": r.TimeslotOverride = byte.TryParse(v, out var ts) && ts is 1 or 2 ? ts : (byte)0; break;
        }
    }

    /// <summary>
    /// Columns not handled here are written empty, and the call-alert style columns get fixed
    /// default values.
    /// </summary>
    private static string Get(ContactRecord r, string key, int n, bool radio, bool openGd77) => key switch
    {
        "no." => n.ToString(),
        _ when IsId(key) => r.Id.ToString(),
        "callsign" or "repeater" => r.Callsign,
        "name" or "contact name" => radio ? r.RadioName : r.Name,
        "city" => r.City,
        "state" or "province" => r.State,
        "country" => r.Country,
        "remarks" or "remark" => r.Remarks,
        // OpenGD77 writes Group, Private and AllCall; the others Group Call, Private Call and All Call.
        "call type" or "id type" or "type" => (r.Type switch { CallType.Group => "Group", CallType.All => "All", _ => "Private" })
            + (!openGd77 ? " Call" : r.Type == CallType.All ? "Call" : ""),
        "ts override" => r.TimeslotOverride == 0 ? "Disabled" : r.TimeslotOverride.ToString(),
        "call alert" => "None",
        "call receive tone" => "No",
        "alert call" => "0",
        _ => "",
    };
}
