using System.Buffers.Binary;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Keys;

/// <summary>
/// Назначения клавиш: по коду функции на слот. Слоты: 0–3 — SK1 и SK2 коротко и долго (на MD-9600
/// это P1 и P2 передней панели), 4–15 — долгое нажатие 0–9, * и #, 16–21 — SK3, P1 и P2 раскладки
/// DM-1701 коротко и долго, 22–27 — клавиши A, B и C тангенты с клавиатурой MD-9600, коротко и долго.
/// В образе лежат в области <see cref="Image.Keys"/>: ushort little-endian на слот с нулевого
/// смещения, остаток области 0xFF; область целиком из 0xFF значит, что назначений нет.
/// </summary>
public sealed class KeyMap
{
    private const int Count = 28, Mixed = 16, Mic = 22;

    public ushort[] Functions { get; } = new ushort[Count];

    /// <summary>Назначения прочитаны из образа, а не взяты заводские.</summary>
    public bool FromRadio { get; private init; }

    /// <summary>
    /// Factory assignments. Slots 16 and up stay 0: from a file, any non-zero function there makes
    /// the page show the DM-1701 or keypad microphone rows.
    /// </summary>
    public static ushort[] Defaults => [4, KeyFunctions.MonitorHold, 5, 7, .. new ushort[Count - 4]];

    /// <summary>
    /// Из области ключей образа; без неё или из стёртой — заводские, и FromRadio ложно.
    /// </summary>
    public static KeyMap Read(Image image)
    {
        var bytes = image.Has(Image.Keys) ? image[Image.Keys] : null;
        var map = new KeyMap { FromRadio = bytes != null && bytes.AsSpan(0, Count * 2).IndexOfAnyExcept((byte)0xFF) >= 0 };
        if (!map.FromRadio) Defaults.CopyTo(map.Functions, 0);
        else
            for (int i = 0; i < Count; i++)
                map.Functions[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(i * 2));
        return map;
    }

    /// <summary>В область ключей образа; если её не было, она заводится стёртой.</summary>
    public void Write(Image image)
    {
        if (!image.Has(Image.Keys))
            image.Set(Image.Keys, Enumerable.Repeat((byte)0xFF, Image.Keys.Length).ToArray(), fromRadio: false);
        // The region array is live, so writing into it is what ChangedSectors later compares.
        var bytes = image[Image.Keys];
        for (int i = 0; i < Count; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), Functions[i]);
    }

    /// <summary>Подпись слота; на MD-9600 слоты SK1 и SK2 — это P1 и P2.</summary>
    public static string Label(int slot, string? version)
    {
        var press = slot % 2 == 0 ? "коротко" : "долго";
        return slot switch
        {
            < 4 => $"{(FirmwareVariant.IsMd9600(FirmwareVariant.Of(version)) ? "P" : "SK")}{slot / 2 + 1} {press}",
            < Mixed => $"Долго {"0123456789*#"[slot - 4]}",
            < Mic => $"{new[] { "SK3", "P1", "P2" }[(slot - Mixed) / 2]} {press}",
            _ => $"Тангента {"ABC"[(slot - Mic) % 3]}{(slot - Mic < 3 ? "" : " долго")}",
        };
    }

    public static bool IsMicSlot(int slot) => slot is >= Mic and < Count;

    /// <summary>Слоты раскладки: всегда SK1, SK2 и цифры; SK3, P1 и P2 DM-1701; клавиши тангенты.</summary>
    public static IEnumerable<int> Slots(bool mixedLayout, bool micTangent) =>
        Enumerable.Range(0, Mixed)
            .Concat(mixedLayout ? Enumerable.Range(Mixed, Mic - Mixed) : [])
            .Concat(micTangent ? Enumerable.Range(Mic, Count - Mic) : []);

    /// <summary>Функции, поставленные на клавишу, которая их не выполняет.</summary>
    public IEnumerable<string> Check(string? version)
    {
        var md9600 = FirmwareVariant.IsMd9600(FirmwareVariant.Of(version));
        var side = md9600 ? "P1 или P2" : "SK1 или SK2";
        for (int slot = 0; slot < Count; slot++)
        {
            // Slots 0 to 3 alternate short and long presses of the two side keys.
            var problem = Functions[slot] switch
            {
                KeyFunctions.MonitorHold when slot is not (1 or 3) => $"ставится на долгое нажатие {side}",
                KeyFunctions.MonitorToggle when slot is not (0 or 2) => $"ставится на короткое нажатие {side}",
                KeyFunctions.SecondPtt when slot is not (< 4 or Mixed or Mixed + 1) =>
                    $"ставится на {(md9600 ? side : "боковую клавишу")}",
                _ => null,
            };
            if (problem != null)
                yield return $"{Label(slot, version)}: «{KeyFunctions.Describe(Functions[slot])}» {problem}";
        }
    }
}
