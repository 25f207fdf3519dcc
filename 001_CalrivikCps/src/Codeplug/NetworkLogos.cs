/*
 * Converts network logos between Network.Logo, which is 32x32 5-6-5 colours with Transparent as
 * the colour key, and the radio's logo area. Attach reads an area's header and fills the logo of
 * each flagged network, doubling 16x16 slots to 32x32. Build writes the area back, either packing
 * each logo through its own palette built by median cut, or halving it to 16x16. FromRgba turns
 * picture pixels into the same 32x32 form. FromRgba, Halve and Palette each move a visible colour
 * that lands on the key down by one, so it does not vanish.
 */
using System.Linq;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Codeplug;

/// <summary>
/// Логотипы сетей: 68 слотов в отдельной области. Заголовок 256 байт: магия «VLOG», формат
/// и размер картинки, признаки занятости слотов начиная с восьмого байта. Большой формат —
/// 32x32 с палитрой на 64 цвета, малый — 16x16 в RGB565.
/// </summary>
public static class NetworkLogos
{
    /// <summary>Первая прошивка, которая берёт большие логотипы.</summary>
    public static readonly Version FirstLargeFirmware = new(1, 0, 1);
    /// <summary>
    /// Returns false when FirmwareVariant.Level gives null; otherwise the level must be at least
    /// 1.0.1.
    /// </summary>
    public static bool TakesLarge(string firmwareVersion) =>
        FirmwareVariant.Level(firmwareVersion) is { } v && v >= FirstLargeFirmware;

    public const int Size = 32, Pixels = Size * Size;
    public const int SmallSize = 16;
    public static readonly int Length = 61440;

    private const int HeaderSize = 256;
    private const int SmallBytes = SmallSize * SmallSize * 2;
    public const ushort Transparent = 0xF81F;

    /// <summary>Подкладывает сетям картинки из прочитанной области.</summary>
    public static void Attach(CodeplugData cp, byte[] area)
    {
        // Without the "VLOG" magic, or in an area shorter than the header, no logo is touched.
        if (area is not { Length: >= HeaderSize } || area[0] != 'V' || area[1] != 'L' || area[2] != 'O' || area[3] != 'G')
            return;
        // Byte 4 holds the format (2 for large, 1 for small) and byte 5 the side length. Any other
        // pairing is ignored.
        var large = area[4] == 2 && area[5] == Size;
        if (!large && !(area[4] == 1 && area[5] == SmallSize)) return;
        // A slot counts only when its flag byte at 8 + index is exactly 1. Networks without a flag
        // keep whatever Logo they already had.
        foreach (var n in cp.Networks.Where(n =>
            n.Index is >= 0 and < CodeplugData.MaxNetworks && area[8 + n.Index] == 1))
        {
            // For example, large slot 2 starts at 256 + 2 * 896 = 2048, and small slot 2 at 256 +
            // 2 * 512 = 1280.
            var p = HeaderSize + n.Index * (large ? LargeBytes : SmallBytes);
            if (p + (large ? LargeBytes : SmallBytes) <= area.Length)
                n.Logo = large ? Unpack(area.AsSpan(p, LargeBytes)) : Double(area.AsSpan(p, SmallBytes));
        }
    }

    public static byte[]? Build(CodeplugData cp, bool radioHasLogos, bool large)
    {
        var nets = cp.Networks.Where(n => n.Logo is not null && n.Index is >= 0 and < CodeplugData.MaxNetworks).ToList();
        // Null means the area is not written. When the radio already holds logos, an empty header
        // with every flag cleared is built instead, which removes them.
        if (nets.Count == 0 && !radioHasLogos) return null;
        var a = new byte[Length];
        // Unused slot bytes stay 0xFF, while the header, flags included, starts at zero.
        a.AsSpan().Fill(0xFF);
        a.AsSpan(0, HeaderSize).Clear();
        "VLOG"u8.CopyTo(a);
        a[4] = (byte)(large ? 2 : 1);
        a[5] = (byte)(large ? Size : SmallSize);
        foreach (var n in nets)
        {
            // If two networks share an index, the later one overwrites the slot.
            a[8 + n.Index] = 1;
            if (large)
                Pack(n.Logo!).CopyTo(a, HeaderSize + n.Index * LargeBytes);
            else
            {
                var half = Halve(n.Logo!);
                int p = HeaderSize + n.Index * SmallBytes;
                for (int i = 0; i < half.Length; i++)
                {
                    // Small pixels are stored high byte first, the same order Double reads them
                    // back in.
                    a[p + i * 2] = (byte)(half[i] >> 8);
                    a[p + i * 2 + 1] = (byte)half[i];
                }
            }
        }
        return a;
    }

    /// <summary>
    /// Из RGBA 32x32 или 16x16 — цвет 5-6-5. Пиксель с альфой меньше половины прозрачен; цвет,
    /// совпавший с ключом прозрачности, сдвигается на один шаг, чтобы остаться видимым.
    /// Картинка 16x16 увеличивается вдвое.
    /// </summary>
    public static ushort[] FromRgba(ReadOnlySpan<byte> rgba)
    {
        // Exactly 1024 bytes is taken as 16x16; anything else must be 4096 bytes for 32x32.
        var n = rgba.Length == SmallSize * SmallSize * 4 ? SmallSize : Size;     // 16x16 или 32x32 — без третьего вида
        if (rgba.Length != n * n * 4) throw new ArgumentException($"Картинка логотипа должна быть {Size} на {Size} точки");
        var a = new ushort[n * n];
        for (int i = 0; i < a.Length; i++)
        {
            byte r = rgba[i * 4], g = rgba[i * 4 + 1], b = rgba[i * 4 + 2], alpha = rgba[i * 4 + 3];
            var v = (ushort)((r >> 3 << 11) | (g >> 2 << 5) | (b >> 3));
            // Alpha 128 or more is opaque. For example, an opaque (255, 0, 255) packs to 0xF81F,
            // the key itself, so it becomes 0xF81E.
            a[i] = alpha >= 128 ? (v == Transparent ? (ushort)0xF81E : v) : Transparent;
        }
        return n == Size ? a : Double(a);
    }

    /// <summary>
    /// Each 2x2 block becomes one pixel. Transparent pixels are left out of the average, and a
    /// block with fewer than two opaque pixels stays transparent.
    /// </summary>
    public static ushort[] Halve(ushort[] logo)
    {
        var half = new ushort[SmallSize * SmallSize];
        for (int y = 0; y < SmallSize; y++)
            for (int x = 0; x < SmallSize; x++)
            {
                int r = 0, g = 0, b = 0, n = 0;
                for (int q = 0; q < 4; q++)
                {
                    // q walks the block in the order top-left, top-right, bottom-left,
                    // bottom-right.
                    var p = logo[(y * 2 + q / 2) * Size + x * 2 + q % 2];
                    if (p == Transparent) continue;
                    r += p >> 11; g += p >> 5 & 0x3F; b += p & 0x1F; n++;
                }
                var h = Transparent;
                if (n >= 2)
                {
                    // The averages round half up: red values 10, 11 and 12 give (33 + 1) / 3 = 11.
                    h = (ushort)((r + n / 2) / n << 11 | (g + n / 2) / n << 5 | (b + n / 2) / n);
                    if (h == Transparent) h = Transparent - 1;
                }
                half[y * SmallSize + x] = h;
            }
        return half;
    }

    private static ushort[] Double(ReadOnlySpan<byte> small)
    {
        var h = new ushort[SmallSize * SmallSize];
        // Reads 256 big-endian words.
        for (int i = 0; i < h.Length; i++) h[i] = (ushort)(small[i * 2] << 8 | small[i * 2 + 1]);
        return Double(h);
    }
    private static ushort[] Double(ushort[] small)
    {
        var logo = new ushort[Pixels];
        // Nearest-neighbour scaling: pixel (x 2, y 2), i = 66, takes small[1 * 16 + 1] =
        // small[17].
        for (int i = 0; i < Pixels; i++) logo[i] = small[i / Size / 2 * SmallSize + i % Size / 2];
        return logo;
    }

    private const int PaletteColours = 64;
    /// <summary>
    /// 128 bytes of palette plus 1024 six-bit indices packed four to three bytes (768 bytes).
    /// </summary>
    private const int LargeBytes = PaletteColours * 2 + Pixels * 3 / 4;   // 896

    /// <summary>
    /// Слот: палитра из 64 цветов 5-6-5, затем по шесть бит индекса на пиксель.
    /// </summary>
    private static ushort[] Unpack(ReadOnlySpan<byte> slot)
    {
        var palette = new ushort[PaletteColours];
        for (int i = 0; i < PaletteColours; i++) palette[i] = (ushort)(slot[i * 2] << 8 | slot[i * 2 + 1]);
        var bits = slot[(PaletteColours * 2)..];
        var logo = new ushort[Pixels];
        for (int i = 0; i < Pixels; i += 4)
        {
            // Four pixels share three bytes, high bits first. Bytes 0x04 0x20 0xC4 give indices 1,
            // 2, 3 and 4.
            int b = i / 4 * 3;
            logo[i    ] = palette[bits[b] >> 2];
            logo[i + 1] = palette[(bits[b] & 3) << 4 | bits[b + 1] >> 4];
            logo[i + 2] = palette[(bits[b + 1] & 0xF) << 2 | bits[b + 2] >> 6];
            logo[i + 3] = palette[bits[b + 2] & 0x3F];
        }
        return logo;
    }

    /// <summary>
    /// Упаковка по ближайшему цвету палитры. Прозрачность в палитре ровно одна и на нулевом месте.
    /// </summary>
    private static byte[] Pack(ushort[] logo)
    {
        var palette = Palette(logo);
        var index = new Dictionary<ushort, int>();
        // Results are cached per colour, so each distinct colour is matched against the palette
        // only once.
        int Nearest(ushort v)
        {
            if (index.TryGetValue(v, out int i)) return i;
            int best = 0; long d = long.MaxValue;
            for (int j = 0; j < palette.Count; j++)
            {
                // The transparent key matches only itself, so an opaque pixel never maps to the
                // transparent entry. Ties keep the lowest index, because the comparison is strict.
                long t = v == Transparent || palette[j] == Transparent ? v == palette[j] ? 0 : long.MaxValue
                    : Distance(v, palette[j]);
                if (t < d) { d = t; best = j; }
            }
            return index[v] = best;
        }
        var a = new byte[LargeBytes];
        for (int i = 0; i < PaletteColours; i++)
        {
            // Palette slots left unused are filled with the key.
            var c = i < palette.Count ? palette[i] : Transparent;
            a[i * 2] = (byte)(c >> 8); a[i * 2 + 1] = (byte)c;
        }
        int o = PaletteColours * 2;
        for (int i = 0; i < Pixels; i += 4)
        {
            int i0 = Nearest(logo[i]), i1 = Nearest(logo[i + 1]), i2 = Nearest(logo[i + 2]), i3 = Nearest(logo[i + 3]);
            a[o++] = (byte)(i0 << 2 | i1 >> 4);
            a[o++] = (byte)((i1 & 0xF) << 4 | i2 >> 2);
            a[o++] = (byte)((i2 & 3) << 6 | i3);
        }
        return a;
    }

    private static long Distance(ushort a, ushort b)
    {
        // Red and blue differences are doubled to put their 5-bit scale on green's 6-bit scale,
        // then weighted 3:4:2. For example, 0xF800 against 0 gives dr = 62 and a distance of
        // 11532.
        int dr = ((a >> 11) - (b >> 11)) * 2, dg = (a >> 5 & 0x3F) - (b >> 5 & 0x3F), db = ((a & 0x1F) - (b & 0x1F)) * 2;
        return 3L * dr * dr + 4L * dg * dg + 2L * db * db;
    }

    /// <summary>
    /// Палитра: прозрачность отдельно, остальные цвета как есть, а если их больше, чем мест, —
    /// медианным сечением.
    /// </summary>
    private static List<ushort> Palette(ushort[] logo)
    {
        var palette = new List<ushort>();
        // The key goes first, so it takes index 0, and it leaves 63 slots for colours.
        if (logo.Contains(Transparent)) palette.Add(Transparent);
        var colours = logo.Where(v => v != Transparent).ToList();
        int room = PaletteColours - palette.Count;
        var distinct = colours.Distinct().ToList();
        // When the distinct colours fit, they are used in the order they were first seen.
        if (distinct.Count <= room) { palette.AddRange(distinct); return palette; }
        // Every opaque pixel is kept, duplicates included, so colours covering more pixels weigh
        // more in the splits and averages.
        var groups = new List<List<int[]>> { colours.Select(v => new[] { v >> 11, v >> 5 & 0x3F, v & 0x1F }).ToList() };
        while (groups.Count < room)
        {
            // For each group with more than one pixel, takes its widest axis, counting red and
            // blue spans double. Then it splits the group that scores highest on span times the
            // square root of its size.
            var (g, axis, range) = groups.Where(b => b.Count > 1)
                .Select(b => Enumerable.Range(0, 3).Select(axis => (b, axis,
                    (b.Max(p => p[axis]) - b.Min(p => p[axis])) * (axis == 1 ? 1 : 2))).MaxBy(t => t.Item3))
                .MaxBy(t => t.Item3 * Math.Sqrt(t.b.Count));
            // The loop stops when no group can be split: MaxBy over an empty sequence gives a null
            // group, and a span of 0 means all pixels are equal.
            if (g is null || range == 0) break;
            var s = g.OrderBy(p => p[axis]).ToList();
            groups.Remove(g);
            // The split sits at the middle of the group sorted along that axis.
            groups.Add(s.Take(s.Count / 2).ToList());
            groups.Add(s.Skip(s.Count / 2).ToList());
        }
        foreach (var g in groups)
        {
            // Math.Round rounds halves to even, so an average of 2.5 becomes 2.
            int r = (int)Math.Round(g.Average(p => p[0])), gg = (int)Math.Round(g.Average(p => p[1])), b = (int)Math.Round(g.Average(p => p[2]));
            var c = (ushort)(r << 11 | gg << 5 | b);
            palette.Add(c == Transparent ? (ushort)(Transparent - 1) : c);
        }
        return palette;
    }
}
