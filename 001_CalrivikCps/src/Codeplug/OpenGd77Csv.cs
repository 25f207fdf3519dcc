/*
 * Imports an OpenGD77 CPS CSV export folder into a CodeplugData in a fixed order: contacts, then
 * talk group lists that name contacts, then channels that name both, then zones that name
 * channels. Each table that exists clears and replaces its collection. After each stage a name map
 * is built from whatever that collection now holds, so an absent table lets later tables bind to
 * the items already there. Rows that are skipped, renamed or left partly unbound add messages to
 * one shared problem list.
 */
using System.Globalization;

namespace Calrivik.Cps.Codeplug;

/// <summary>Импорт папки CSV из OpenGD77 CPS: Channels.csv, Zones.csv, Contacts.csv, TG_Lists.csv. Каждая найденная таблица целиком заменяет свой набор, а всё, что не вошло, попадает в список проблем.</summary>
public static class OpenGd77Csv
{
    /// <summary>Файл Channels.csv есть в папке — значит перед нами выгрузка, как её пишет CPS.</summary>
    public static bool IsExportFolder(string folder) => File.Exists(Path.Combine(folder, "Channels.csv"));

    /// <summary>
    /// Changes the codeplug in place and returns a count per table, -1 where the file was absent,
    /// plus the problems.
    /// </summary>
    public static Result Import(CodeplugData cp, string folder)
    {
        // Filled by every stage and by Fit and ToneOf; a bad row is recorded and skipped, never
        // fatal.
        var problems = new List<string>();
        // -1 — такой таблицы в папке не было.
        int contactsCount = -1, tgCount = -1, channelsCount = -1, networksCount = -1;

        //«TS Override»: 1 или 2 — слот задаёт контакт, всё прочее — 0, слот берётся у канала.
        var contactsTable = Table.Load(Path.Combine(folder, "Contacts.csv"));
        // Old contacts are cleared as soon as the file exists, even if no row proves valid.
        if (contactsTable is not null)
        {
            cp.ContactList.Clear();
            foreach (Row line in contactsTable.Rows)
            {
                string name = line.Get("Contact Name");
                // A bad ID skips the row before the capacity check, so the kept contacts stay
                // numbered without gaps.
                if (!uint.TryParse(line.Get("ID"), out uint id) || id is 0 or > CodeplugData.MaxDmrId) { problems.Add($"Contacts.csv, строка {line.Line}: ID «{line.Get("ID")}» не число от 1 до {CodeplugData.MaxDmrId}"); continue; }
                // Stops the table at the first valid row that would not fit, with one message for
                // all the rest.
                if (cp.ContactList.Count >= CodeplugData.MaxContacts) { problems.Add($"Contacts.csv: контактов больше {CodeplugData.MaxContacts}, остальные не вошли"); break; }
                // Index is list position plus one, and TG lists and channels store this number. An
                // empty name falls back to the ID text. Any ID Type other than private or an
                // all-call spelling, empty included, gives Group.
                cp.ContactList.Add(new Contact
                {
                    Index = cp.ContactList.Count + 1,
                    Name = Fit(name.Length > 0 ? name : id.ToString(CultureInfo.InvariantCulture), "Contacts.csv", line.Line, problems),
                    Number = id,
                    Type = line.Get("ID Type").ToLowerInvariant() switch { "private" => CallType.Private, "allcall" or "all call" or "all" => CallType.All, _ => CallType.Group },
                    TimeslotOverride = line.Get("TS Override") is "1" or "2" ? (byte)(line.Get("TS Override")[0] - '0') : (byte)0,
                });
            }
            contactsCount = cp.ContactList.Count;
        }
        // Built even without Contacts.csv, from the contacts already held; the TG list map below
        // works the same way.
        var contactByName = ByName(cp.ContactList.Select(c => (c.Name, c.Index)));

        //Контакты списка ищутся по имени; ненайденные попадают в проблемы.
        var tgTable = Table.Load(Path.Combine(folder, "TG_Lists.csv"));
        if (tgTable is not null)
        {
            cp.TgListList.Clear();
            foreach (Row line in tgTable.Rows)
            {
                if (cp.TgListList.Count >= CodeplugData.MaxTgLists) { problems.Add($"TG_Lists.csv: списков больше {CodeplugData.MaxTgLists}, остальные не вошли"); break; }

                var list = new TgList { Index = cp.TgListList.Count + 1, Name = Fit(line.Get("TG List Name"), "TG_Lists.csv", line.Line, problems) };

                // До 32 контактов в строке: Contact1…Contact32.
                for (int slot = 1; slot <= CodeplugData.ContactsPerTgList; slot++)
                {
                    string contactName = line.Get($"Contact{slot}");
                    if (contactName.Length == 0) continue;
                    // Empty cells are gaps; an unknown name is reported and left out, and the list
                    // is still added.
                    if (contactByName.TryGetValue(contactName, out int contact)) list.Contacts.Add(contact); else problems.Add($"TG_Lists.csv, «{list.Name}»: нет контакта «{contactName}»");
                }
                cp.TgListList.Add(list);
            }
            tgCount = cp.TgListList.Count;
        }
        var tgByName = ByName(cp.TgListList.Select(l => (l.Name, l.Index)));

        //Каналы и имена для привязки зон: если Channels.csv нет, зоны привязываются к уже имеющимся каналам.
        var channelByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var channelsTable = Table.Load(Path.Combine(folder, "Channels.csv"));
        if (channelsTable is not null)
        {
            cp.Channels.Clear();
            foreach (Row line in channelsTable.Rows)
            {
                string channel = line.Get("Channel Name");
                // A row without a usable receive frequency is dropped; an empty or bad Tx
                // Frequency makes the channel simplex.
                if (!Mhz(line.Get("Rx Frequency"), out uint rx)) { problems.Add($"Channels.csv, строка {line.Line} «{channel}»: не разобрать частоту приёма «{line.Get("Rx Frequency")}»"); continue; }
                uint tx = Mhz(line.Get("Tx Frequency"), out uint transmitter) ? transmitter : rx;
                if (cp.Channels.Count >= CodeplugData.MaxChannels) { problems.Add($"Channels.csv: каналов больше {CodeplugData.MaxChannels}, остальные не вошли"); break; }
                // Any type text not starting with Digital, empty included, gives FM.
                bool digital = line.Get("Channel Type").StartsWith("Digital", StringComparison.OrdinalIgnoreCase);
                // Bad or out-of-range cells fall back quietly: colour code to 1, own DMR ID and
                // power to 0. TOT becomes 15-second steps rounded up and capped at 255: 100 s
                // gives (100 + 14) / 15 = 7, while 4000 s gives 267 and is stored as 255.
                var imported = new Channel
                {
                    Number = cp.Channels.Count + 1,
                    Name = Fit(channel, "Channels.csv", line.Line, problems),
                    Mode = digital ? ChannelMode.Dmr : ChannelMode.Fm,
                    RxFreq = rx, TxFreq = tx,
                    Wide = !digital && line.Get("Bandwidth (kHz)").StartsWith("25", StringComparison.Ordinal),
                    ColourCode = byte.TryParse(line.Get("Colour Code"), out byte colour) && colour <= 15 ? colour : (byte)1,
                    Timeslot2 = line.Get("Timeslot") == "2",
                    RxOnly = Yes(line.Get("Rx Only")),
                    SkipInNetworkScan = Yes(line.Get("Zone Skip")), SkipInAllScan = Yes(line.Get("All Skip")),
                    Power = PowerOf(line.Get("Power")),
                    TotSeconds15 = int.TryParse(line.Get("TOT"), out int tot) && tot > 0 ? (byte)Math.Min(255, (tot + 14) / 15) : (byte)0, //секунды округляются вверх до шага 15 с
                    OwnDmrId = uint.TryParse(line.Get("DMR ID"), out uint who) && who <= CodeplugData.MaxDmrId ? who : 0u,
                };

                // Тоны есть только у аналоговых каналов.
                if (!digital) { imported.RxTone = ToneOf(line.Get("RX Tone"), "Channels.csv", line.Line, problems); imported.TxTone = ToneOf(line.Get("TX Tone"), "Channels.csv", line.Line, problems); }

                //Цифровому каналу — контакт и список групп по имени; «None» — без привязки.
                string contactName = line.Get("Contact");
                // Bindings are made only for digital channels; an unknown name is reported, but
                // the channel is still added without that binding.
                if (digital && contactName.Length > 0 && !contactName.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    if (contactByName.TryGetValue(contactName, out int contact)) imported.Contact = contact; else problems.Add($"Channels.csv, «{channel}»: нет контакта «{contactName}»");
                }
                string tgListName = line.Get("TG List");
                if (digital && tgListName.Length > 0 && !tgListName.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    if (tgByName.TryGetValue(tgListName, out int list)) imported.TgList = list; else problems.Add($"Channels.csv, «{channel}»: нет списка групп «{tgListName}»");
                }
                cp.Channels.Add(imported);
                // Both the CSV name and the fitted name map to the channel, so Zones.csv finds it
                // by either; on repeated names the first channel wins.
                channelByName.TryAdd(channel, imported.Number);
                channelByName.TryAdd(imported.Name, imported.Number); //по имени, по какому его показывает пользователь
            }
            channelsCount = cp.Channels.Count;
        }
        else foreach (var existing in cp.Channels) channelByName.TryAdd(existing.Name, existing.Number);

        //Без Zones.csv рядом с новыми каналами старые сети убираются: номера каналов в них уже другие.
        var zonesTable = Table.Load(Path.Combine(folder, "Zones.csv"));
        bool zonesFile = File.Exists(Path.Combine(folder, "Zones.csv"));
        // Runs only when Channels.csv was imported. With Channels.csv alone and three networks
        // held, the networks are cleared and Networks reports 0 rather than -1.
        if (channelsCount >= 0 && !zonesFile && cp.Networks.Count > 0)
        {
            cp.Networks.Clear();
            networksCount = 0;
            problems.Add("Zones.csv нет рядом с Channels.csv: старые сети убраны, каналы под их номерами теперь другие");
        }
        if (zonesTable is not null)
        {
            cp.Networks.Clear();
            foreach (Row line in zonesTable.Rows)
            {
                if (cp.Networks.Count >= CodeplugData.MaxNetworks) { problems.Add($"Zones.csv: зон больше {CodeplugData.MaxNetworks}, остальные не вошли"); break; }
                var network = new Network { Index = -1, Name = Fit(line.Get("Zone Name"), "Zones.csv", line.Line, problems) };
                for (int member = 1; member <= CodeplugData.ChannelsPerNetwork; member++)
                {
                    string name = line.Get($"Channel{member}");
                    if (name.Length == 0) continue;
                    // Resolves imported channels by CSV or fitted name, or existing channels when
                    // Channels.csv was absent.
                    if (channelByName.TryGetValue(name, out int ch)) network.Channels.Add(ch); else problems.Add($"Zones.csv, «{network.Name}»: нет канала «{name}»");
                }
                cp.Networks.Add(network);
            }
            networksCount = cp.Networks.Count;
        }

        return new Result(channelsCount, networksCount, contactsCount, tgCount, problems);
    }

    /// <summary>Первое имя побеждает, регистр не важен.</summary>
    static Dictionary<string, int> ByName(IEnumerable<(string Name, int Index)> items)
    {
        // The first index wins for names that differ only in case: "TG1" at 3 and "tg1" at 7 both
        // map to 3.
        var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, index) in items) byName.TryAdd(name, index);
        return byName;
    }

    /// <summary>Подгоняет имя под поле радио: знаки вне Windows-1251 становятся «?», длина — до 16; изменённое имя попадает в проблемы.</summary>
    static string Fit(string name, string file, int line, List<string> problems)
    {
        // Each character is tested alone, so a character outside the Basic Multilingual Plane,
        // being two UTF-16 halves, becomes two '?'.
        string kept = new([.. name.Select(ch => Text.Fits(ch.ToString()) ? ch : '?')]);
        // Windows-1251 uses one byte per character, so 16 characters fill the field. A space left
        // at the cut is trimmed, and any change, trimming included, is reported.
        if (kept.Length > 16) kept = kept[..16].TrimEnd();
        if (kept != name) problems.Add($"{file}, строка {line}: имя «{name}» стало «{kept}»");
        return kept;
    }

    static bool Mhz(string text, out uint units)
    {
        units = 0;
        // A comma counts as the decimal point, so "145,5" parses like "145.5"; zero or a negative
        // value fails.
        if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal mhz) || mhz <= 0) return false;
        // Units are 10 Hz: 439.925 MHz × 100000 = 43992500.
        units = (uint)Math.Round(mhz * 100_000m);
        return true;
    }
    /// <summary>
    /// Only Yes or True in any case, or 1, count as set; an empty cell is false.
    /// </summary>
    static bool Yes(string text) => text.Equals("Yes", StringComparison.OrdinalIgnoreCase) || text == "1" || text.Equals("True", StringComparison.OrdinalIgnoreCase);
    /// <summary>Мощность 0–9, допускается префикс «P»; всё прочее — 0.</summary>
    static byte PowerOf(string text) => byte.TryParse(text.TrimStart('P', 'p'), out byte p) && p <= 9 ? p : (byte)0;
    /// <summary>Пусто или «None» — без тона; неразобранный тон попадает в проблемы, канал остаётся без тона.</summary>
    static ushort ToneOf(string text, string file, int line, List<string> problems)
    {
        // Empty and unparsable text both give Tone.None; only unparsable text is reported.
        if (text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase)) return Tone.None;
        if (Tone.TryParse(text, out ushort value)) return value;
        problems.Add($"{file}, строка {line}: тон «{text}» не разобран, канал без тона"); return Tone.None;
    }

    /// <summary>Строка по имени столбца: ключи без учёта регистра, нет столбца — пустая строка.</summary>
    sealed record Row(int Line, Dictionary<string, string> Fields) { public string Get(string column) => Fields.TryGetValue(column, out string? value) ? value : ""; }

    /// <summary>Одна таблица CSV: UTF-8, иначе Windows-1251; разделитель угадывается по заголовку.</summary>
    sealed class Table
    {
        public static Table? Load(string path)
        {
            // Null tells Import that the table is absent, so its collection is left unchanged.
            if (!File.Exists(path)) return null;
            byte[] bytes = File.ReadAllBytes(path);
            string text;
            // The strict decoder throws on invalid UTF-8, which switches decoding to Windows-1251.
            // GetString keeps a byte order mark as U+FEFF, which would spoil the first header
            // name, so it is trimmed.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (System.Text.DecoderFallbackException) { text = Text.FromBytes(bytes); }
            // Trimming CR after splitting on LF handles both line-end styles.
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (lines.Count == 0) return new Table();
            // More semicolons than commas in the header gives ';', and a tie gives ','.
            // "Name;ID;Type" has two semicolons, so ';' is used.
            char separator = lines[0].Count(ch => ch == ';') > lines[0].Count(ch => ch == ',') ? ';' : ',';
            var header = Split(lines[0], separator);
            var table = new Table();
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                var cells = Split(lines[i], separator);
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Cells past the header are dropped. A missing cell has no key, so Get returns an
                // empty string. A repeated header name keeps its first column.
                for (int c = 0; c < header.Count && c < cells.Count; c++) row.TryAdd(header[c], cells[c]);
                table.Rows.Add(new Row(i + 1, row));
            }
            return table;
        }

        /// <summary>Делит строку по разделителю с учётом кавычек; каждая ячейка обрезается по краям.</summary>
        static List<string> Split(string line, char sep)
        {
            var cells = new List<string>();
            var cell = new System.Text.StringBuilder();
            // A quote opens a quoted section anywhere in a cell: ab"c,d"e is one cell, abc,de.
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } //кавычка внутри кавычек — две, одна не кончает ячейку
                    else if (ch == '"') quoted = false;
                    else cell.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == sep) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
                else cell.Append(ch);
            }
            // The last cell is always added, so a trailing separator gives a final empty cell.
            cells.Add(cell.ToString().Trim());
            return cells;
        }

        public List<Row> Rows { get; } = [];
    }

    public sealed record Result(int Channels, int Networks, int Contacts, int TgLists, List<string> Problems);
}
