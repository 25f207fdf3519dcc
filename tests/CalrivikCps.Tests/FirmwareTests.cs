/*
 * Checks firmware image validation, build variant rules, CRC-32 and the update feed. Build makes a
 * minimal image with a stack pointer, reset vector and version string, so each rejection test
 * changes one of these. The variant rules decide which releases apply to which board, and the feed
 * tests use them to pick the newer file and the change notes to show.
 */
using System.Buffers.Binary;
using System.Text;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Tests;

public class FirmwareTests
{
    static byte[] Build(int length, string version, uint sp = 0x20001000, uint reset = 0x0800C101)
    {
        var b = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(b, sp);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), reset);
        // The leading "Calrivik beta " is a false marker: the expected Version shows that only the
        // text after the second "Calrivik " is taken, up to the NUL.
        Encoding.ASCII.GetBytes("Calrivik beta " + "Calrivik " + version + "\0").CopyTo(b, 100);
        return b;
    }

    [Fact]
    public void ImageChecksShapeReadsVersionAndTakesCodec()
    {
        var bytes = Build(FirmwareImage.CodecOffset + FirmwareImage.CodecSize + 2, "1.5.2 MD9600V2");
        var fw = FirmwareImage.FromBytes(bytes);
        // Changing the source after FromBytes doesn't change fw.Bytes, as the next asserts show.
        bytes[0] = 0; // образ — копия

        Assert.Equal("1.5.2 MD9600V2", fw.Version);
        // The codec area here is all zeros, which doesn't count as a codec.
        Assert.False(fw.HasCodec);
        Assert.Equal(0x20001000u, BinaryPrimitives.ReadUInt32LittleEndian(fw.Bytes));
        var codec = Enumerable.Range(0, FirmwareImage.CodecSize).Select(i => (byte)i).ToArray();
        var full = fw.WithCodec(codec);
        // With the codec added the image is two bytes longer and ends in 0xFF.
        Assert.Equal(bytes.Length + 2, full.Length);
        Assert.Equal((byte)0xFF, full[^1]);
        Assert.True(FirmwareImage.FromBytes(full).HasCodec);
        // A codec of all zeros is refused.
        Assert.Throws<InvalidDataException>(() => fw.WithCodec(new byte[FirmwareImage.CodecSize]));
    }

    [Fact]
    public void ImageRejectsWrongSizeOrVectorsButDm32SkipsThem()
    {
        int size = FirmwareImage.CodecOffset + FirmwareImage.CodecSize;
        Assert.Throws<InvalidDataException>(() => FirmwareImage.FromBytes(Build(size - 1, "1.6.0")));
        Assert.Throws<InvalidDataException>(() => FirmwareImage.FromBytes(Build(FirmwareImage.MaxSize + 1, "1.6.0")));
        // A stack pointer of 0x10001000 fails the vector check.
        Assert.Throws<InvalidDataException>(() => FirmwareImage.FromBytes(Build(size, "1.6.0", sp: 0x10001000)));
        // A reset vector pointing just past the image's end is rejected.
        Assert.Throws<InvalidDataException>(() => FirmwareImage.FromBytes(Build(size, "1.6.0", reset: 0x0800C000 + (uint)size)));
        // A DM32 build with a zero stack pointer still loads: the vector checks above don't apply
        // to it.
        Assert.True(FirmwareImage.FromBytes(Build(4096, "0.3.1 DM32", sp: 0)).IsDm32);
    }

    [Fact]
    public void VariantRules()
    {
        Assert.Equal("", FirmwareVariant.Of("1.6.0"));
        // A bare MD9600 suffix counts as the V5 board.
        Assert.Equal("MD9600V5", FirmwareVariant.Of("0.9.4 MD9600"));
        Assert.Equal("TYT MD-9600, плата V4", FirmwareVariant.Name("0.9.2 MD9600V4"));
        Assert.Equal("MD-UV390 Plus", FirmwareVariant.Model("1.6.0 10W"));
        // The older build date gets "shared" added; the later one and a version with no board
        // suffix are returned unchanged.
        Assert.Equal("0.9.2 shared MD9600V4", FirmwareVariant.Tagged("0.9.2 MD9600V4", "20250101"));
        Assert.Equal("0.9.2 MD9600V4", FirmwareVariant.Tagged("0.9.2 MD9600V4", "20261121"));
        Assert.Equal("1.6.0", FirmwareVariant.Tagged("1.6.0", "20250101"));
        // MD9600 builds map to a main-line level (0.9.3 → 1.5.2, 0.6.0 → 1.3.0), while a shared
        // build keeps its own number.
        Assert.Equal(new Version(1, 5, 2), FirmwareVariant.Level("0.9.3 MD9600V4"));
        Assert.Equal(new Version(1, 3, 0), FirmwareVariant.Level("0.6.0 MD9600V4"));
        Assert.Equal(new Version(0, 9, 3), FirmwareVariant.Level("0.9.3 shared MD9600V4"));
        // With aShared set, 0.9.5 still ranks below 0.9.1, so a shared build is older than any
        // regular one.
        Assert.Equal(-1, FirmwareVariant.Compare("MD9600V4", new(0, 9, 5), new(0, 9, 1), aShared: true));
        Assert.True(FirmwareVariant.OtherFamily("DM32", "1.6.0"));
        Assert.Null(FirmwareVariant.Mismatch("1.6.0 10W", "1.6.0 10W"));
        // Two boards of the same model don't match, and the message names both in full.
        Assert.StartsWith("В рации сборка для TYT MD-9600, плата V2-V3, а файл для TYT MD-9600, плата V4A или V5. Прошивка",
            FirmwareVariant.Mismatch("0.9.2 MD9600V2", "0.9.2 MD9600"));
    }

    /// <summary>
    /// 0xCBF43926 is the standard CRC-32 check value for "123456789".
    /// </summary>
    [Fact]
    public void Crc32IsStandard() => Assert.Equal(0xCBF43926u, Crc32.Compute("123456789"u8));

    /// <summary>
    /// A feed for main release 1.6.0 with two MD9600V4 builds, an installer, and a history whose
    /// last entry is tagged for md9600.
    /// </summary>
    static Feed MakeFeed() => new("1.6.0",
        [
            new("CalrivikCPS-2.0.0-Setup.msi", "/s.msi", 1, ""),
            new("Calrivik-0.9.5-MD9600V4.bin", "/a", 1, ""),
            new("Calrivik-1.6.0.bin", "/b", 1, ""),
            new("Calrivik-0.9.4-MD9600V4.bin", "/c", 1, ""),
        ], "заметка")
    {
        History =
        [
            new("1.6.0", "2025-06-01", ["новое"], ["окно"]),
            new("1.5.0", "2025-01-01", ["старое"], null),
            new("1.4.0", "2024-10-01", ["древнее"], ["меню"]),
            new("1.3", "2024-05-01", ["a", "b"], null),
            new("0.9.4", "2025-06-01", ["плата"], null) { Radio = "md9600" },
        ],
    };

    [Fact]
    public void FeedOffersNewerImageAndDescribesChanges()
    {
        var feed = MakeFeed();
        Assert.Equal("Calrivik-1.6.0.bin", FirmwareFeed.Latest(feed, "")?.File.Name);
        // Of the two MD9600V4 builds, the higher version wins.
        Assert.Equal(new Version(0, 9, 5), FirmwareFeed.Latest(feed, "MD9600V4")?.Version);
        Assert.Null(FirmwareFeed.NewerFor(feed, "1.6.0"));
        Assert.Equal("Calrivik-1.6.0.bin", FirmwareFeed.NewerFor(feed, "1.5.9")?.File.Name);
        // No DM32 file is in the feed, so a DM32 radio is offered nothing.
        Assert.Null(FirmwareFeed.NewerFor(feed, "1.5.9 DM32"));
        // A shared 0.9.5 counts as older, so the regular 0.9.5 build is offered despite the same
        // number.
        Assert.Equal("Calrivik-0.9.5-MD9600V4.bin", FirmwareFeed.NewerFor(feed, "0.9.5 shared MD9600V4")?.File.Name);

        var fw = FirmwareFeed.ChangesSince(feed, new(1, 2, 0), false);
        // All main entries newer than 1.2.0 come back, newest first, including "1.3"; the md9600
        // entry is left out.
        Assert.Equal(["1.6.0", "1.5.0", "1.4.0", "1.3"], fw.Select(r => r.Version));
        // Only two releases are written out, each with its first list (1.6.0 shows "новое", not
        // "окно"), and the other two are counted in a closing line.
        Assert.Equal("Волна 1.6.0\n•  новое\n\nВолна 1.5.0\n•  старое\n\nИ ещё 2 выпуска раньше, всё на updates.example/uv380",
            FirmwareFeed.Describe(fw, "Волна", 2));
        // A variant selects only entries tagged for its radio, here 0.9.4.
        Assert.Equal(["0.9.4"], FirmwareFeed.ChangesSince(feed, new(0, 9, 2), false, "MD9600V4").Select(r => r.Version));
        Assert.Equal(["1.6.0"], FirmwareFeed.ChangesSince(feed, null, true).Select(r => r.Version));
        // Without a history, the feed's own version still counts as a change when it is newer than
        // the given one.
        Assert.Equal(["1.6.0"], FirmwareFeed.ChangesSince(feed with { History = null }, new(1, 5, 0), true).Select(r => r.Version));
        Assert.Empty(FirmwareFeed.ChangesSince(feed with { History = null }, new(1, 6, 0), true));
    }
}
