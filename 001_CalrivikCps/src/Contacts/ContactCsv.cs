/*
 * Moves contacts between the codeplug model and separator-delimited text. Export writes a header
 * row and then one row per contact, ordered by index. Import reads rows back into Contact objects
 * and adds a message for each rejected or altered row to the caller's problems list. Quote and
 * Split work as a pair, so a name that contains a separator or a quote, as written by Export,
 * reads back as one field.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Contacts;

/// <summary>CSV контактов: номер, имя, ID, тип и слот — в UTF-8 с BOM. Так их увидят и без рации.</summary>
public static class ContactCsv
{
    private const string Header = "Номер;Имя;ID;Тип;Слот";

    public static void Export(IEnumerable<Contact> contacts, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var c in contacts.OrderBy(c => c.Index))
        {
            // The slot column is blank for 0, and Import reads a blank slot back as 0.
            sb.Append(c.Index).Append(';').Append(Quote(c.Name)).Append(';').Append(c.Number).Append(';')
                .Append(TypeName(c.Type)).Append(';')
                .Append(c.TimeslotOverride == 0 ? "" : c.TimeslotOverride.ToString(CultureInfo.InvariantCulture)).AppendLine();
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); // BOM — чтобы и блокнот увидел, что юникод
    }

    public static List<Contact> Import(string path, List<string> problems)
    {
        var rows = File.ReadAllLines(path, Encoding.UTF8);
        var result = new List<Contact>();
        for (int r = 0; r < rows.Length; r++)
        {
            var line = rows[r].Trim();
            // The header is skipped only on the first row; a "Номер" line anywhere else is treated
            // as data.
            if (line.Length == 0 || (r == 0 && line.StartsWith("Номер", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var f = Split(line);
            // Index, name and ID are required; the type and slot columns are optional.
            if (f.Count < 3)
            {
                problems.Add($"строка {r + 1}: мало полей");
                continue;
            }
            // Rows with a missing, non-numeric, zero or too-large ID are reported and left out of
            // the result.
            if (!uint.TryParse(f[2], out var id) || id == 0 || id > CodeplugData.MaxDmrId)
            {
                problems.Add($"строка {r + 1}: ID \"{f[2]}\" не число от 1 до 16777215");
                continue;
            }

            // A non-numeric index becomes 0 without any report.
            _ = int.TryParse(f[0], out var index);
            // A missing type column means group. A missing slot, or any value other than 1 or 2,
            // gives 0.
            var contact = new Contact
            {
                Index = index,
                Name = f[1],
                Number = id,
                Type = f.Count > 3 ? ParseType(f[3]) : CallType.Group,
                TimeslotOverride = f.Count > 4 && byte.TryParse(f[4], out var ts) && ts is 1 or 2 ? ts : (byte)0,
            };
            // Row numbers in messages are 1-based file lines and include skipped lines.
            if (contact.Name.Length > 16)
            {
                problems.Add($"строка {r + 1}: имя длиннее 16 символов, обрезано");
                // The cut is by char count, not by encoded bytes.
                contact.Name = contact.Name[..16];
            }
            // Characters the radio cannot show are only reported; the contact is still imported.
            if (!Text.Fits(contact.Name))
            {
                problems.Add($"строка {r + 1}: в имени есть символы, которых рация не покажет");
            }
            result.Add(contact);
        }
        return result;
    }

    /// <summary>Свои названия типов, по-русски.</summary>
    private static string TypeName(CallType t) => t switch
    {
        CallType.Private => "абонент",
        CallType.All => "все",
        _ => "группа",
    };

    /// <summary>По-человечески и по-английски, строчными и большими.</summary>
    private static CallType ParseType(string s) => s.Trim().ToLowerInvariant() switch
    {
        "абонент" or "private" or "pc" => CallType.Private,
        "все" or "all" => CallType.All,
        _ => CallType.Group,
    };

    /// <summary>
    /// A comma triggers quoting as well, because Split treats both ';' and ',' as separators.
    /// </summary>
    internal static string Quote(string s) => s.Contains(';') || s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    internal static List<string> Split(string line)
    {
        var result = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        // For example, 1;"Net, A";2501 splits into "1", "Net, A" and "2501". Inside quotes, a
        // doubled quote gives one quote, and a quote outside quotes starts quoting even in
        // mid-field. Each field is trimmed, including spaces that were inside quotes.
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append(ch);
                }
            }
            else if (ch == '"')
            {
                quoted = true;
            }
            else if (ch == ';' || ch == ',')
            {
                result.Add(field.ToString().Trim());
                field.Clear();
            }
            else
            {
                field.Append(ch);
            }
        }
        // The last field has no separator after it, so it is added here. As a result, an empty
        // line still yields one empty field, and a trailing separator yields an empty last field.
        result.Add(field.ToString().Trim());
        return result;
    }
}
