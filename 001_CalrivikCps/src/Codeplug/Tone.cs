using System.Globalization;

namespace Calrivik.Cps.Codeplug;

/// <summary>
/// Подтональный вызов хранится тремя способами: 0xFFFF — нет, старший бит значит DCS с флагами,
/// иначе — BCD десятых долей герца.
/// </summary>
public static class Tone
{
    public const ushort None = 0xFFFF;
    public const ushort DcsFlag = 0x8000;
    public const ushort DcsInverted = 0x4000;

    /// <summary>
    /// 0 is also read as no tone. Plain values are BCD, e.g. 0x0885 becomes 885, which is 88.5 Hz.
    /// DCS values pass through unchanged.
    /// </summary>
    public static ushort FromCodeplug(ushort v) =>
        v == 0 || v == None ? None : (v & 0xC000) == 0 ? (ushort)Bcd.ToInt(v) : v;

    /// <summary>
    /// Reverse of FromCodeplug, except that 0 is written as BCD 0 rather than None.
    /// </summary>
    public static ushort ToCodeplug(ushort v) =>
        v == None ? None : (v & 0xC000) == 0 ? (ushort)Bcd.FromInt(v) : v;

    /// <summary>Для таблицы: «88.5», «D023N», пусто.</summary>
    public static string Format(ushort v)
    {
        if (v == None) return "";
        // DCS digits are held one per hex nibble, so X3 prints them as entered, e.g. 0x8023 gives
        // "D023N".
        if ((v & DcsFlag) != 0) return $"D{v & 0xFFF:X3}{((v & DcsInverted) != 0 ? "I" : "N")}";
        return $"{v / 10}.{v % 10}";
    }

    /// <summary>
    /// «88.5», «D023N», пусто. Запятую принимаем как точку.
    /// </summary>
    public static bool TryParse(string text, out ushort tone)
    {
        tone = None;
        text = (text ?? "").Trim().ToUpperInvariant().Replace(',', '.');
        if (text.Length == 0) return true;                      // тона нет — это нормально
        if (text[0] == 'D' && text.Length >= 4)                 // DCS: три восьмеричные цифры + инверсия
        {
            var inv = text.EndsWith('I');
            var digits = text.Substring(1, 3);
            if (digits.All(c => c is >= '0' and <= '7'))
            {
                // Parsing the octal digits as base 16 keeps each digit in its own nibble, which
                // matches Format.
                tone = (ushort)(DcsFlag | (inv ? DcsInverted : 0) | Convert.ToUInt16(digits, 16));
                return true;
            }
            return false;
        }
        // Accepted range is 60–260 Hz, stored in tenths, e.g. 88.5 becomes 885.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var hz)
            && hz >= 60 && hz <= 260)
        {
            tone = (ushort)Math.Round(hz * 10);
            return true;
        }
        return false;
    }
}
