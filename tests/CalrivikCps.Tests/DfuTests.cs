/*
 * Checks the DFU flasher against a fake USB device. The fake answers descriptor requests with a
 * product string and every other control request with a status, while recording what was sent. The
 * tests check how the model is named, that sectors are erased before an image goes out in numbered
 * blocks, and that a wrong model or an error state stops the flash before any data block is
 * written.
 */
using System.Text;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio.Dfu;

namespace Calrivik.Cps.Tests;

public class DfuTests
{
    /// <summary>A bootloader that names itself <c>name</c>, records the DFU requests and answers GETSTATUS with <c>state</c>.</summary>
    private sealed class RecordingUsb(string name, byte state = 5) : IUsbControl
    {
        /// <summary>
        /// Every non-descriptor control request in order: request code, wValue and the bytes
        /// carried.
        /// </summary>
        public readonly List<(byte Request, ushort Value, byte[] Data)> Sent = [];

        public int Control(byte requestType, byte request, ushort value, ushort index, Span<byte> data, int timeoutMs)
        {
            if (requestType == 0x80 && request == 6)
            {
                // the device descriptor names string 2 as the product
                byte[] reply = value == 0x0100 ? [18, 1, .. new byte[13], 2, 0, 0]
                    : [(byte)(2 + name.Length * 2), 3, .. Encoding.Unicode.GetBytes(name)];
                reply.CopyTo(data);
                return reply.Length;
            }
            Sent.Add((request, value, data.ToArray()));
            // GETSTATUS (3) gets zeros with bState at byte 4; the default 5 is dfuDNLOAD-IDLE and
            // 10 is dfuERROR.
            if (request == 3) { data.Clear(); data[4] = state; }
            return data.Length;
        }

        public void Dispose() { }
    }

    private sealed class Reports : IProgress<double>
    {
        public double Last;
        /// <summary>
        /// Keeps only the latest value, so a test can check that reporting ended at 1.
        /// </summary>
        public void Report(double value) => Last = value;
    }

    [Fact]
    public void IdentifyReadsTheProductString() =>
        Assert.Equal("TYT MD-9600", new DfuFlasher(new RecordingUsb("TYT MD-9600")).Identify());

    [Theory]
    [InlineData("MD-UV390", "")]
    [InlineData("TYT MD-9600", "MD9600")]
    [InlineData("DM-1701", "DM1701")]
    [InlineData("MD-380", "MD380")]
    [InlineData("DFU", null)]
    public void VariantOfTellsTheModel(string reported, string? variant) =>
        Assert.Equal(variant, DfuFlasher.VariantOf(reported));

    [Fact]
    public void FlashErasesTheSectorsAndWritesTheImageInBlocks()
    {
        // 0x4100 bytes is 16 KB plus 256, too much for the 16 KB sector at 0x0800C000, so the
        // sector at 0x08010000 must be erased too.
        var image = new byte[0x4100];
        new Random(1).NextBytes(image);
        var usb = new RecordingUsb("MD-UV390");
        var progress = new Reports();
        new DfuFlasher(usb).Flash(image, DfuFlasher.KeyFor("10W"), progress);

        // DFU_DNLOAD (1): wValue 0 carries DfuSe commands (0x41 erase, 0x21 set address), while
        // wValue 2 and up numbers the data blocks.
        var downloads = usb.Sent.Where(s => s.Request == 1).ToList();
        Assert.Equal([0x0800C000u, 0x08010000u],
            downloads.Where(s => s.Value == 0 && s.Data[0] == 0x41).Select(s => BitConverter.ToUInt32(s.Data, 1)));
        Assert.Equal(image, downloads.Where(s => s.Value >= 2).SelectMany(s => s.Data).ToArray());
        // At 1024 bytes a block, 0x4100 bytes take 16 full blocks and a 256-byte one, numbered 2
        // to 18.
        Assert.Equal(Enumerable.Range(2, 17).Select(n => (ushort)n), downloads.Where(s => s.Data.Length > 0 && s.Value >= 2).Select(s => s.Value));
        // the set address before the blocks and the empty download that restarts the radio
        Assert.Equal([0x21, 0x00, 0xC0, 0x00, 0x08], downloads[2].Data);
        Assert.Empty(downloads[^1].Data);
        Assert.Equal(1, progress.Last);
    }

    [Fact]
    public void FlashRefusesAnotherModelsBootloader()
    {
        var usb = new RecordingUsb("TYT MD-9600");
        Assert.Throws<InvalidDataException>(() => new DfuFlasher(usb).Flash(new byte[1024], DfuFlasher.KeyFor(""), new Reports()));
        // The model check comes before any DFU request is sent.
        Assert.Empty(usb.Sent);
    }

    [Fact]
    public void FlashStopsOnABootloaderError()
    {
        var usb = new RecordingUsb("MD-UV380", state: 10);
        Assert.Throws<IOException>(() => new DfuFlasher(usb).Flash(new byte[1024], "", new Reports()));
        // The error state stops the flash before any data block is sent.
        Assert.DoesNotContain(usb.Sent, s => s.Request == 1 && s.Value >= 2);
    }

    [Fact]
    public void OpenWithoutTheBootloaderIsNotFound() =>
        Assert.Equal(DfuOpenProblem.NotFound, Assert.Throws<DfuOpenException>(LibUsbControl.Open).Problem);
}
