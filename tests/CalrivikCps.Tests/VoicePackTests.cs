/*
 * Builds a synthetic letters pack and checks that WithoutLetters trims it: a rewritten header, a
 * 400-entry table that keeps entries up to the first letter and zeroes the rest, data cut at that
 * entry's offset, and an already-converted pack returned unchanged.
 */
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.Tests;

public class VoicePackTests
{
    [Fact]
    public void WithoutLettersKeepsClipsBeforeTheFirstLetter()
    {
        // Letters pack: header 0x5066/0x101, 440 table entries, data; entry 389 is where letters start.
        var pack = new byte[8 + 440 * 4 + 300];
        BitConverter.GetBytes(0x5066u).CopyTo(pack, 0);
        BitConverter.GetBytes(0x101u).CopyTo(pack, 4);
        // Entry 389 is then set to 200, which becomes the data offset where the letters begin.
        for (int i = 0; i < 440; i++) BitConverter.GetBytes((uint)(i < 389 ? i / 2 : 200 + i)).CopyTo(pack, 8 + i * 4);
        BitConverter.GetBytes(200u).CopyTo(pack, 8 + 389 * 4);
        // Data begins right after the table, at 8 + 440 × 4 = 1768.
        for (int i = 0; i < 300; i++) pack[1768 + i] = (byte)(i + 1);

        var old = VoicePack.WithoutLetters(pack);

        // The result is 8 + 1600 + 200 = 1808 bytes, since the data stops at entry 389's offset of
        // 200.
        Assert.Equal(8 + 400 * 4 + 200, old.Length);
        Assert.Equal((0x5066u, 0x100u), (BitConverter.ToUInt32(old, 0), BitConverter.ToUInt32(old, 4)));
        Assert.Equal(pack.AsSpan(8, 390 * 4).ToArray(), old.AsSpan(8, 390 * 4).ToArray());
        // Entries 390 through 399, 40 bytes in all, must be zero.
        Assert.All(old.AsSpan(8 + 390 * 4, 40).ToArray(), b => Assert.Equal(0, b));
        Assert.Equal(pack.AsSpan(1768, 200).ToArray(), old.AsSpan(1608).ToArray());
        // A pack already carrying 0x100 must come back as the same instance.
        Assert.Same(old, VoicePack.WithoutLetters(old));
    }
}
