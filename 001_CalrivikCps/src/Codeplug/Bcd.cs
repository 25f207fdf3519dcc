using System.Buffers.Binary;

namespace Calrivik.Cps.Codeplug;

/// <summary>BCD-кадено через 32-бит: цифра в нибле, 1-я цифра — младшая. 6287390 ⇄ 0x06287390.</summary>
public static class Bcd
{
    /// <summary>
    /// Each nibble is one decimal digit, lowest nibble first: 0x06287390 gives 6287390. The loop
    /// stops at the first all-zero high part, so leading zero nibbles cost nothing.
    /// </summary>
    public static uint ToInt(uint bcd)
    {
        uint value = 0, mul = 1;
        for (; bcd != 0; bcd >>= 4)
        {
            value += (bcd & 0xF) * mul;
            mul *= 10;
        }
        return value;
    }

    /// <summary>
    /// Inverse of ToInt: 6287390 becomes 0x06287390. Zero gives 0, and values up to 99,999,999 fit
    /// in eight nibbles.
    /// </summary>
    public static uint FromInt(uint value)
    {
        uint bcd = 0;
        int shift = 0;
        while (value != 0)
        {
            bcd |= value % 10 << shift;
            value /= 10;
            shift += 4;
        }
        return bcd;
    }

    /// <summary>BE↔LE перестановка байт 32-бит значения (для многословных полей вроде частоты).</summary>
    public static uint Swap(uint v) => BinaryPrimitives.ReverseEndianness(v);
}
