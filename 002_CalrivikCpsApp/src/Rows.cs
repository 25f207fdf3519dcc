/*
 * Wraps codeplug objects (channels, address-book entries, contacts, groups and programmable keys)
 * as bindable rows for editable tables. Each row reads and writes straight through to its model.
 * Each raises PropertyChanged for the property that was set and for any shown value derived from
 * it. Through the string indexer it gives a per-column message, or "" when the cell is fine.
 * Several ChannelRow setters keep the old value when the text does not parse, yet still raise the
 * change so the cell redraws with the kept value. Some shown values read session state (the
 * current codeplug's contacts, the radio's version), and BookRow and KeyRow set session edit
 * flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Calrivik.Cps.App.Pages;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Keys;

namespace Calrivik.Cps.App;

/// A row of a table: tells the table what changed and what is wrong with a cell.
public abstract class Row : INotifyPropertyChanged, IDataErrorInfo
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property, so a bare Changed() in a setter announces
    /// that property; derived values are named explicitly.
    /// </summary>
    protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// An empty row-level error means only the per-column messages from the indexer are reported.
    /// </summary>
    public string Error => "";

    public virtual string this[string column] => "";

    /// <summary>
    /// Length is checked first, so a 20-character name with unshowable symbols reports only the
    /// length; "" means no problem.
    /// </summary>
    protected static string NameProblem(string name)
        => name.Length > 16 ? "Не больше 16 символов"
            : Calrivik.Cps.Codeplug.Text.Fits(name) ? "" : "Рация не покажет некоторые символы";
}

/// One channel, seen as the table sees it.
public sealed class ChannelRow : Row
{
    /// <summary>
    /// The same three ranges as InBand, written in megahertz.
    /// </summary>
    public const string BandsText = "127-178, 190-282 и 380-564 МГц";

    public Channel Model { get; }
    public ChannelRow(Channel c) => Model = c;

    /// The channel's number; NumberChanged tells the table when it has changed.
    public int Number => Model.Number;

    public override string ToString()
        => $"{Number}. {Name}, {Mode}, приём {RxMhz}, передача {TxMhz}";

    /// <summary>
    /// Number has no setter here, so whatever renumbers the model calls this to make the table
    /// re-read the cell.
    /// </summary>
    public void NumberChanged() => Changed(nameof(Number));

    public string Name
    {
        get => Model.Name;
        set { Model.Name = value ?? ""; Changed(); }
    }

    public string Mode
    {
        get => Model.Mode == ChannelMode.Dmr ? "DMR" : "FM";
        // Any text but "DMR" selects FM. IsDmr, IsFm and Target are all read from Model.Mode, so
        // they are raised too.
        set { Model.Mode = value == "DMR" ? ChannelMode.Dmr : ChannelMode.Fm; Changed(); Changed(nameof(IsDmr)); Changed(nameof(IsFm)); Changed(nameof(Target)); }
    }

    /// <summary>
    /// Only a true value acts, so unchecking one option does nothing; checking the other one is
    /// what switches the mode.
    /// </summary>
    public bool IsDmr { get => Model.Mode == ChannelMode.Dmr; set { if (value) Mode = "DMR"; } }
    public bool IsFm  { get => Model.Mode == ChannelMode.Fm;  set { if (value) Mode = "FM"; } }

    // What the channel transmits at: its tone for FM, its contact for DMR.
    public string Target => Model.Mode == ChannelMode.Fm
        ? (Model.TxTone == Tone.None ? "" : $"тон {Tone.Format(Model.TxTone)}")
        : Session.Current.Codeplug?.ContactList.FirstOrDefault(x => x.Index == Model.Contact) is { } c
            ? $"{c.Name} ({c.Number})"
            : "";

    /// <summary>
    /// Target reads the codeplug's contact list, so a contact edited elsewhere needs this call
    /// before the cell shows its new name or number.
    /// </summary>
    public void TargetChanged() => Changed(nameof(Target));

    public string OwnDmrId
    {
        // 0 stands for no own ID and shows as an empty cell.
        get => Model.OwnDmrId is 0 ? "" : Model.OwnDmrId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Blank text clears the ID to 0. NumberStyles.None accepts digits only, so signs,
            // inner spaces, letters or values past uint keep the old ID.
            var text = (value ?? "").Trim();
            if (text.Length == 0) Model.OwnDmrId = 0;
            else if (uint.TryParse(text, System.Globalization.NumberStyles.None,
                         System.Globalization.CultureInfo.InvariantCulture, out var n))
                Model.OwnDmrId = n;
            Changed();
        }
    }

    public bool SkipInNetworkScan
    {
        get => Model.SkipInNetworkScan;
        set { Model.SkipInNetworkScan = value; Changed(); }
    }

    public bool SkipInAllScan
    {
        get => Model.SkipInAllScan;
        set { Model.SkipInAllScan = value; Changed(); }
    }

    public string RxMhz
    {
        get => Mhz(Model.RxFreq);
        // A failed parse leaves RxFreq unchanged but still raises the change so the cell shows the
        // kept frequency again.
        set { if (TryMhz(value, out var f)) Model.RxFreq = f; Changed(); }
    }

    public string TxMhz
    {
        get => Mhz(Model.TxFreq);
        set { if (TryMhz(value, out var f)) Model.TxFreq = f; Changed(); }
    }

    public string RxTone
    {
        get => Tone.Format(Model.RxTone);
        set { if (Tone.TryParse(value, out var t)) Model.RxTone = t; Changed(); }
    }

    public string TxTone
    {
        get => Tone.Format(Model.TxTone);
        // Target is raised too because an FM channel's target text is built from the transmit
        // tone.
        set { if (Tone.TryParse(value, out var t)) Model.TxTone = t; Changed(); Changed(nameof(Target)); }
    }

    public int ColourCode
    {
        get => Model.ColourCode;
        // Values are clamped, not rejected: 20 becomes 15 and -1 becomes 0, always fitting the
        // byte cast.
        set { Model.ColourCode = (byte)Math.Clamp(value, 0, 15); Changed(); }
    }

    public int Slot
    {
        get => Model.Timeslot2 ? 2 : 1;
        // Any value other than 2 means slot 1.
        set { Model.Timeslot2 = value == 2; Changed(); }
    }

    public int TgList
    {
        get => Model.TgList;
        // Clamped to 0 through MaxTgLists, both ends included.
        set { Model.TgList = Math.Clamp(value, 0, CodeplugData.MaxTgLists); Changed(); }
    }

    public int Contact
    {
        get => Model.Contact;
        set { Model.Contact = Math.Clamp(value, 0, CodeplugData.MaxContacts); Changed(); Changed(nameof(Target)); }
    }

    /// The options: the first is the general setting, the rest are the radio's power levels.
    public static string[] PowerNames
        => ["общая", .. PowerLevels.For(Session.Current.Radio?.Version)];

    public string Power
    {
        // Index 0 is "общая"; a stored level past the names for the current radio shows as its raw
        // number instead of throwing.
        get => Model.Power < PowerNames.Length ? PowerNames[Model.Power] : $"{Model.Power}";
        set
        {
            // Only a listed name is accepted, and its position becomes the stored byte: the second
            // entry stores 1. Unknown text changes nothing and raises nothing.
            var i = Array.IndexOf(PowerNames, value);
            if (i >= 0) { Model.Power = (byte)i; Changed(); }
        }
    }

    public bool Wide { get => Model.Wide; set { Model.Wide = value; Changed(); } }

    public bool RxOnly { get => Model.RxOnly; set { Model.RxOnly = value; Changed(); } }

    public override string this[string column]
    {
        get
        {
            // Frequency and ID messages appear only when their check fails; Name always goes
            // through NameProblem.
            return column switch
            {
                nameof(Name) => NameProblem(Name),
                nameof(RxMhz) when !InBand(Model.RxFreq) => "Рация принимает 127-178, 190-282 и 380-564 МГц",
                nameof(TxMhz) when !InBand(Model.TxFreq) => "Рация настраивается на 127-178, 190-282 и 380-564 МГц",
                nameof(OwnDmrId) when Model.OwnDmrId > CodeplugData.MaxDmrId => "ID от 1 до 16777215",
                _ => ""
            };
        }
    }

    // Frequencies are kept in units of 10 Hz.
    public static string Mhz(uint f10Hz) => (f10Hz / 100000m)
        .ToString("0.000##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The comma becomes a point so "145,5" and "145.5" both parse. 145.5 × 100000 gives 14 550 000
    /// units of 10 Hz, and finer digits are rounded away.
    /// </summary>
    public static bool TryMhz(string? text, out uint f10Hz)
    {
        f10Hz = 0;
        if (!decimal.TryParse((text ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var mhz))
            return false;
        // A negative or too large value would make the cast throw, so it is refused like text that
        // is not a number; a value that fits is left to the InBand check on the column.
        if (mhz < 0 || mhz > uint.MaxValue / 100000m) return false;
        f10Hz = (uint)Math.Round(mhz * 100000m);
        return true;
    }

    /// <summary>
    /// Bounds are in 10 Hz units: 12_700_000 is 127 MHz, matching BandsText, and both ends are
    /// included.
    /// </summary>
    public static bool InBand(uint f) =>
        (f >= 12_700_000 && f <= 17_800_000) ||
        (f >= 19_000_000 && f <= 28_200_000) ||
        (f >= 38_000_000 && f <= 56_400_000);

    /// <summary>
    /// Pattern "and" binds tighter than "or", so these are 144–146 and 430–440 MHz, ends included.
    /// </summary>
    public static bool TxAmateur(uint f) =>
        f is >= 14_400_000 and <= 14_600_000 or >= 43_000_000 and <= 44_000_000;

    /// <summary>
    /// 136–174 and 400–480 MHz, ends included.
    /// </summary>
    public static bool TxFactory(uint f) =>
        f is >= 13_600_000 and <= 17_400_000 or >= 40_000_000 and <= 48_000_000;
}

/// One line of the address book; the record's three-byte ID shown as its number.
public sealed class BookRow : Row
{
    public BookEntry Model { get; }
    public BookRow(BookEntry e) => Model = e;

    /// <summary>
    /// Every field setter comes through here, marking the session's address book as edited before
    /// announcing the change.
    /// </summary>
    void Edit([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        Session.Current.BookEdited = true;
        Changed(name);
    }

    public string Id
    {
        get => Model.Id is 0 ? "" : Model.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Unlike ChannelRow.OwnDmrId, unparsable text sets the ID to 0 rather than keeping the
            // old one; the Id column then reports it.
            Model.Id = uint.TryParse(value?.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
            Edit();
        }
    }

    /// <summary>
    /// " ab1cd " is stored as "AB1CD".
    /// </summary>
    public string Callsign { get => Model.Callsign; set { Model.Callsign = (value ?? "").Trim().ToUpperInvariant(); Edit(); } }
    public string Name     { get => Model.Name;     set { Model.Name = value ?? "";     Edit(); } }
    public string City     { get => Model.City;     set { Model.City = value ?? "";     Edit(); } }
    public string Note     { get => Model.Note;     set { Model.Note = value ?? "";     Edit(); } }

    /// One line: callsign, name, city and ID.
    public override string ToString()
        => $"{Callsign} {Name}, {City}, ID {Id}".Replace(" , ", ", ").Trim();

    /// Only the fields left empty get the other file's values.
    public void Fill(BookEntry from)
    {
        // Assigning through the properties rather than the model marks the book edited, redraws
        // the cell and normalises the callsign.
        if (Model.Callsign.Length is 0) Callsign = from.Callsign;
        if (Model.Name.Length is 0) Name = from.Name;
        if (Model.City.Length is 0) City = from.City;
        if (Model.Note.Length is 0) Note = from.Note;
    }

    /// <summary>
    /// The Id must be 1 to MaxDmrId. For the other columns, a fresh entry carries only the one
    /// field, and a 0 ID is replaced by 1 so the check sees a non-zero ID while this row's ID is
    /// still empty.
    /// </summary>
    public override string this[string column] => column switch
    {
        nameof(Id) => Model.Id is > 0 and <= CodeplugData.MaxDmrId ? "" : "ID от 1 до 16777215",
        // Each field is checked on its own, by ContactBook's own rules.
        nameof(Callsign) => ContactBook.Problem(new BookEntry { Id = Model.Id is 0 ? 1 : Model.Id, Callsign = Model.Callsign }),
        nameof(Name) => ContactBook.Problem(new BookEntry { Id = Model.Id is 0 ? 1 : Model.Id, Name = Model.Name }),
        nameof(City) => ContactBook.Problem(new BookEntry { Id = Model.Id is 0 ? 1 : Model.Id, City = Model.City }),
        nameof(Note) => ContactBook.Problem(new BookEntry { Id = Model.Id is 0 ? 1 : Model.Id, Note = Model.Note }),
        _ => ""
    };
}

/// One line of the contact list: what it calls, which number it calls, and how.
public sealed class ContactRow : Row
{
    public Contact Model { get; }
    public ContactRow(Contact c) => Model = c;

    public int Index => Model.Index;

    public override string ToString() => $"{Index}. {Name}, {Model.Number}, {Type}";

    public string Name
    {
        get => Model.Name;
        set { Model.Name = value ?? ""; Changed(); }
    }

    public uint Number
    {
        get => Model.Number;
        set { Model.Number = value; Changed(); }
    }

    public string Type
    {
        // Private and All have their own words; any other type shows as a group, and any unknown
        // text is stored as Group.
        get => Model.Type switch
        {
            CallType.Private    => "Абонент",
            CallType.All        => "Все",
            _                   => "Группа",
        };
        set
        {
            Model.Type = value switch
            {
                "Абонент" => CallType.Private,
                "Все"     => CallType.All,
                _         => CallType.Group,
            };
            Changed();
        }
    }

    /// 0 follows the channel's slot; 1 and 2 force that slot.
    public string Slot
    {
        get => Model.TimeslotOverride is 0 ? "как у канала" : Model.TimeslotOverride.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Anything but "1" or "2", including "как у канала", stores 0.
        set { Model.TimeslotOverride = value == "1" ? (byte)1 : value == "2" ? (byte)2 : (byte)0; Changed(); }
    }

    public override string this[string column] => column switch
    {
        nameof(Name) => NameProblem(Name),
        nameof(Number) when Number is 0 or > CodeplugData.MaxDmrId => "ID от 1 до 16777215",
        _ => ""
    };
}

/// One group of the tree: its name, its members and how many there are.
public sealed class GroupRow : Row
{
    /// <summary>
    /// The model is held as object; the Grouping supplies its name, members and counting word.
    /// </summary>
    public object Model { get; }
    public ObservableCollection<MemberItem> Items { get; } = [];

    /// <summary>
    /// Fetched from the grouping on every read, not cached here; Refresh tells the table to re-read
    /// Summary after members change.
    /// </summary>
    public List<int> Members => grouping.Members(Model);

    /// <summary>
    /// Expansion and selection live only on the row, not in the model.
    /// </summary>
    public bool IsExpanded { get => expanded; set { expanded = value; Changed(); } }
    public bool IsSelected { get => selected; set { selected = value; Changed(); } }

    readonly Grouping grouping;
    bool expanded, selected;

    public GroupRow(Grouping g, object model) => (grouping, Model) = (g, model);

    public string Name
    {
        get => grouping.GetName(Model);
        set { grouping.SetName(Model, value ?? ""); Changed(); }
    }

    /// <summary>
    /// With no members it shows "пусто"; otherwise it shows the count, then the grouping's Unit
    /// word.
    /// </summary>
    public string Summary => Members.Count is 0 ? "пусто" : $"{Members.Count} {grouping.Unit}";

    /// Name, comma, count.
    public override string ToString() => Name + ", " + Summary;

    public void Refresh() => Changed(nameof(Summary));

    public override string this[string column]
        => column is nameof(Name) ? NameProblem(Name) : "";
}

/// One programmable key and the function it does.
public sealed class KeyRow : Row
{
    readonly KeyMap map;
    readonly int slot;
    public KeyRow(KeyMap map, int slot) => (this.map, this.slot) = (map, slot);

    /// <summary>
    /// The label depends on the connected radio's version, passed as null when there is no radio.
    /// </summary>
    public string Key => KeyMap.Label(slot, Session.Current.Radio?.Version);

    public override string ToString() => $"{Key}: {KeyFunctions.Describe(Function)}";

    public ushort Function
    {
        get => map.Functions[slot];
        // Writes straight into the shared map's array at this row's slot, then marks the session's
        // keys as edited.
        set { map.Functions[slot] = value; Changed(); Session.Current.KeysEdited = true; }
    }
}
