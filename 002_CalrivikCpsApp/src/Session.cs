using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Keys;
using Calrivik.Cps.Radio;
using Calrivik.Cps.Settings;

namespace Calrivik.Cps.App;

/// <summary>Открытый кодплаг, с которым работают все страницы: образ, его разбор, справочник, клавиши и настройки рации.</summary>
public sealed class Session
{
    public static Session Current { get; } = new();

    /// <summary>Новые данные на месте: страницы перестраиваются.</summary>
    public event Action? Loaded;

    /// <summary>Starts as the list saved by the last refresh, so the firmware page works offline.</summary>
    public Feed? Feed { get; set; } = FirmwareFeed.Cached();
    public RadioInfo? Radio { get; set; }
    public bool HasData => Codeplug is not null;
    public CodeplugData? Codeplug { get; private set; }
    public Image Image { get; private set; } = new();
    public List<BookEntry> Book { get; private set; } = [];
    public List<SettingValue> Settings { get; private set; } = [];
    // An image without the keys region reads as the default assignments.
    public KeyMap Keys { get; private set; } = KeyMap.Read(new Image());
    public bool BookEdited { get; set; }
    public bool KeysEdited { get; set; }

    /// <summary>Откуда данные: «рация», имя файла или импорт.</summary>
    public string Source { get; private set; } = "";

    /// <summary>
    /// settings is null for a file: it holds none. Ids the catalog does not describe are left out.
    /// </summary>
    public void Load(Image image, string source, List<RegistryEntry>? settings)
    {
        var codeplug = CodeplugData.Parse(image);
        NetworkLogos.Attach(codeplug, image.GetArea(Image.LogoArea)!);
        Image = image;
        Codeplug = codeplug;
        Book = ContactBook.Parse(image.GetArea(Image.BookArea));
        Keys = KeyMap.Read(image);
        Settings = [.. (settings ?? []).Select(s => (s, info: SettingsCatalog.Find(s.Id, Radio?.Version)))
            .Where(x => x.info is not null).Select(x => new SettingValue(x.info!, x.s.Min, x.s.Max, x.s.Value))];
        BookEdited = KeysEdited = false;
        Replaced(source);
    }

    /// <summary>Импорт заменил данные кодплага на месте.</summary>
    public void Replaced(string source)
    {
        Source = source;
        Loaded?.Invoke();
    }

    /// <summary>
    /// Checks by the tables' own rules, then writes the codeplug, and the book and keys when edited,
    /// into the image. Nothing is written while a problem is found.
    /// </summary>
    public List<string> Commit()
    {
        if (Codeplug is not { } cp) return ["Нет кодплага: прочитайте рацию или откройте файл"];
        var problems = new List<string>();
        foreach (var c in cp.Channels)
            Check(problems, $"Канал {c.Number}", new ChannelRow(c), nameof(ChannelRow.Name),
                nameof(ChannelRow.RxMhz), nameof(ChannelRow.TxMhz), nameof(ChannelRow.OwnDmrId));
        foreach (var c in cp.ContactList)
            Check(problems, $"Контакт {c.Index}", new ContactRow(c), nameof(ContactRow.Name), nameof(ContactRow.Number));
        if (BookEdited)
            problems.AddRange(Book.Select(e => (e, p: ContactBook.Problem(e))).Where(x => x.p.Length > 0)
                .Select(x => $"Справочник, ID {x.e.Id}: {x.p}"));
        if (problems.Count > 0) return problems;
        try
        {
            cp.WriteTo(Image);
            // After WriteTo, so that new networks have their slots. Without a radio version the
            // format the area already holds is kept (header byte 4: 2 is large).
            var area = Image.GetArea(Image.LogoArea);
            var table = area is [(byte)'V', (byte)'L', (byte)'O', (byte)'G', ..];
            if (NetworkLogos.Build(cp, table, Radio?.Version is { } v
                    ? NetworkLogos.TakesLarge(v) : table && area![4] == 2) is { } logos)
                Image.SetArea(Image.LogoArea, logos, false);
            if (BookEdited) Image.SetArea(Image.BookArea, ContactBook.Build(Book), false);
            if (KeysEdited) Keys.Write(Image);
        }
        catch (InvalidOperationException ex) { problems.Add(ex.Message); }
        return problems;
    }

    static void Check(List<string> problems, string what, Row row, params string[] columns)
    {
        foreach (var column in columns)
            if (row[column] is { Length: > 0 } p) problems.Add($"{what}: {p}");
    }
}
