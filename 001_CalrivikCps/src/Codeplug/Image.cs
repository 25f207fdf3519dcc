/*
 * Holds a radio memory image as named byte arrays: three fixed-size regions and two areas whose
 * size may vary. Each array can also have a baseline copy, taken when the bytes come from the
 * radio. At returns spans into the live arrays by physical address, so edits go straight into the
 * image. ChangedSectors compares the live arrays with the baselines sector by sector, and
 * MarkWritten then makes the current contents the new baseline. Save and Load move only the live
 * arrays through a zip with one .bin entry per name, so a loaded image has no baseline and reports
 * every sector as changed.
 */
using System.IO.Compression;

namespace Calrivik.Cps.Codeplug;

/// <summary>
/// Образ памяти рации: три независимых куска (EEPROM, flash, ключи), у каждого свои адреса.
/// Поверх них — две области (книга сетей и логотипы), которые хранятся целыми секторами.
/// Хранится на диске как zip.
/// </summary>
public sealed class Image
{
    public sealed record Region(string Name, uint Address, int Length);

    public static readonly Region Eeprom = new("eeprom", 0x00000, 0x10000);
    public static readonly Region Flash = new("flash", 0x9B000, 0x14000);
    public static readonly Region Keys = new("keys", 0xEE0000, 0x1000);

    public static readonly Region[] All = [Eeprom, Flash, Keys];

    public sealed record Area(string Name, uint Address);

    public static readonly Area BookArea = new("book", 0xE00000);
    public static readonly Area LogoArea = new("logos", 0xEE1000);

    public static readonly Area[] Areas = [BookArea, LogoArea];

    public byte[]? GetArea(Area a) => areas.GetValueOrDefault(a.Name);
    public void SetArea(Area a, byte[]? bytes, bool fromRadio)
    {
        // A null area is allowed and is stored as absent. Any other array must be a whole number
        // of sectors, because ChangedSectors walks it in whole-sector steps.
        if (bytes is not null && bytes.Length % Flash4K.SectorSize != 0)
            throw new ArgumentException($"{a.Name}: {bytes.Length} байт, а нужно целое число секторов");
        areas[a.Name] = bytes;
        // Only bytes read from the radio become the baseline. The clone keeps later edits to the
        // live array from changing it.
        if (fromRadio) areasOriginal[a.Name] = bytes is null ? null : (byte[])bytes.Clone();
    }

    private readonly Dictionary<string, byte[]> data = [];
    private readonly Dictionary<string, byte[]> original = [];
    private readonly Dictionary<string, byte[]?> areas = [];
    private readonly Dictionary<string, byte[]?> areasOriginal = [];

    /// <summary>
    /// Throws KeyNotFoundException for a region that was never Set; check Has first.
    /// </summary>
    public byte[] this[Region r] => data[r.Name];
    public bool Has(Region r) => data.ContainsKey(r.Name);

    /// <summary>
    /// The region length must match exactly. At relies on this when it turns a physical address
    /// into an offset.
    /// </summary>
    public void Set(Region r, byte[] bytes, bool fromRadio)
    {
        if (bytes.Length != r.Length)
            throw new ArgumentException($"{r.Name}: {bytes.Length} байт вместо {r.Length}");
        // The caller's array itself is stored, so later writes to it change the image.
        data[r.Name] = bytes;
        if (fromRadio) original[r.Name] = (byte[])bytes.Clone();
    }

    /// <summary>
    /// Кусок памяти по физическому адресу.
    /// </summary>
    public Span<byte> At(uint physical, int length)
    {
        // The range must lie wholly inside a loaded region. The long casts stop the end from
        // wrapping past uint.MaxValue. For example, At(0x9B010, 16) lands in Flash at offset 0x10.
        foreach (var r in All)
            if (physical >= r.Address && (long)physical + length <= (long)r.Address + r.Length && Has(r))
                return data[r.Name].AsSpan((int)(physical - r.Address), length);
        throw new ArgumentOutOfRangeException(nameof(physical), $"0x{physical:X6} нет в прочитанном");
    }

    /// <summary>Логический адрес flash отстоит от физического на 0x20000.</summary>
    public const uint FlashOffset = 0x20000;

    /// <summary>
    /// For example, logical 0x7B000 plus 0x20000 gives physical 0x9B000, which is the first byte of
    /// Flash.
    /// </summary>
    public Span<byte> AtLogicalFlash(uint logical, int length) => At(logical + FlashOffset, length);

    /// <summary>
    /// Всё, что пользователь поменял по сравнению с тем, что прочиталось с рации, по 4-килобайтным
    /// секторам флешки: сектор отдаётся целиком, пускай даже с нетронутыми внутри байтами.
    /// </summary>
    public IEnumerable<(uint Address, byte[] Data)> ChangedSectors()
    {
        foreach (var r in All)
        {
            if (!Has(r)) continue;
            var now = data[r.Name];
            original.TryGetValue(r.Name, out var was);
            // Region lengths must be whole multiples of SectorSize, or the last AsSpan throws.
            for (int off = 0; off < r.Length; off += Flash4K.SectorSize)
            {
                var s = now.AsSpan(off, Flash4K.SectorSize);
                // With no baseline, as after Load or a Set without fromRadio, every sector counts
                // as changed. Each yielded sector is a copy, so later edits do not change it.
                if (was is null || !s.SequenceEqual(was.AsSpan(off, Flash4K.SectorSize)))
                    yield return ((uint)(r.Address + off), s.ToArray());
            }
        }
        foreach (var a in Areas)
        {
            var now = GetArea(a);
            // A null area yields nothing, even if the radio had one, so an area is never erased
            // through this path.
            if (now is null) continue;
            var was = areasOriginal.GetValueOrDefault(a.Name);
            for (int off = 0; off < now.Length; off += Flash4K.SectorSize)
            {
                var s = now.AsSpan(off, Flash4K.SectorSize);
                // When the current area is longer than its baseline, each sector past the
                // baseline's end is reported as changed.
                if (was is null || off + Flash4K.SectorSize > was.Length ||
                    !s.SequenceEqual(was.AsSpan(off, Flash4K.SectorSize)))
                    yield return ((uint)(a.Address + off), s.ToArray());
            }
        }
    }

    /// <summary>После записи в рацию снимок становится базой для следующего сравнения.</summary>
    public void MarkWritten()
    {
        // Clones both live sets into the baselines; until the next edit, ChangedSectors yields
        // nothing.
        foreach (var (k, v) in data) original[k] = (byte[])v.Clone();
        foreach (var (k, v) in areas) areasOriginal[k] = v is null ? null : (byte[])v.Clone();
    }

    public void Save(string path)
    {
        // ZipArchiveMode.Create will not open an existing file, so the old one is removed first.
        File.Delete(path);
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in data)
        {
            using var s = z.CreateEntry(name + ".bin").Open();
            s.Write(bytes);
        }
        // Areas held as null get no entry, so Load leaves them absent.
        foreach (var (name, bytes) in areas.Where(kv => kv.Value is not null))
        {
            using var s = z.CreateEntry(name + ".bin").Open();
            s.Write(bytes!);
        }
    }

    public static Image Load(string path)
    {
        var img = new Image();
        using var z = ZipFile.OpenRead(path);
        foreach (var r in All)
            if (z.GetEntry(r.Name + ".bin") is { } e)
            {
                using var s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms);
                // Wrong-sized entries throw here; entries with unknown names are ignored.
                img.Set(r, ms.ToArray(), fromRadio: false);
            }
        foreach (var a in Areas)
            if (z.GetEntry(a.Name + ".bin") is { } e)
            {
                using var s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms);
                img.SetArea(a, ms.ToArray(), fromRadio: false);
            }
        return img;
    }
}
