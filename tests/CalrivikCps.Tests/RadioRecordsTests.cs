/*
 * Checks that CrashRecord and CalibrationState read fixed-layout byte buffers. Each test writes
 * known values at known offsets, parses the buffer, compares the result with an expected record,
 * and then checks that a buffer of the wrong length throws.
 */
using System.Buffers.Binary;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.Tests;

public class RadioRecordsTests
{
    [Fact]
    public void CrashRecordReadsFieldsAtTheirOffsets()
    {
        var b = new byte[CrashRecord.Size];
        b[6] = 2; b[7] = 1;
        // Each uint is written at offsets 8, 12, …, 64 and holds its own offset, so a value in the
        // parsed record shows which offset it came from. The expected record takes 8 through 28
        // and then 52 through 64, so the values at 32 to 48 don't appear in it.
        for (int o = 8; o <= 64; o += 4) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), (uint)o);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(68), -3);
        "AudioTaskNameXYZ"u8.CopyTo(b.AsSpan(72));
        "a1b2c3"u8.CopyTo(b.AsSpan(88));

        var r = CrashRecord.Parse(b);

        Assert.Equal(new CrashRecord(2, true, 8, 12, 16, 20, 24, 28, 52, 56, 60, 64, -3, "AudioTaskNameXYZ", "a1b2c3"), r);
        Assert.Equal("зависание", r.CauseText);
        // ThrowsAny also accepts exceptions derived from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => CrashRecord.Parse(new byte[99]));
    }

    [Fact]
    public void CalibrationReadsPowerTableAndFlags()
    {
        var b = new byte[64];
        b[0] = 0xFF; b[1] = 5;
        // The 56 bytes fill Power row by row, 14 frequencies by 4 levels, so Power[f, l] = 100 +
        // 4f + l; for example, [13, 3] = 100 + 52 + 3 = 155.
        for (int i = 0; i < 56; i++) b[2 + i] = (byte)(100 + i);
        b[58] = 13; b[59] = 3; b[60] = 1; b[61] = 1; b[62] = 0; b[63] = 1;

        var s = CalibrationState.Parse(b);

        Assert.Equal([-1, 5], s.Oscillator);
        Assert.Equal((100, 103, 104, 155), (s.Power[0, 0], s.Power[0, 3], s.Power[1, 0], s.Power[13, 3]));
        Assert.Equal((13, 3, true, false, true), (s.SelectedFrequency, s.SelectedLevel, s.Transmitting, s.MenuOpen, s.TenWatt));
        Assert.Equal("10 Вт", s.LevelName(3));
        Assert.Equal("480.000 МГц", CalibrationState.FrequencyText(13));
        // The buffer is one byte short of the 64 used above, and Throws requires exactly
        // IOException.
        Assert.Throws<IOException>(() => CalibrationState.Parse(new byte[63]));
    }
}
