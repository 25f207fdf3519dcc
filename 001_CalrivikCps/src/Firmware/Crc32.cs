/*
 * Computes the standard reflected CRC-32 of a byte span, using a 256-entry table built once from
 * polynomial 0xEDB88320.
 */
namespace Calrivik.Cps.Firmware;

public static class Crc32
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data) crc = Table[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        // The final inversion undoes the all-ones start, so empty input returns 0.
        return crc ^ 0xFFFFFFFF;
    }
}
