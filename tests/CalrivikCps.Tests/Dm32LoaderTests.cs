using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.Tests;

public class Dm32LoaderTests : IDisposable
{
    private readonly string flash = Path.GetTempFileName();

    public void Dispose() => File.Delete(flash);

    [Fact]
    public void MergedImageGoesIntoTheBootloaderFlash()
    {
        // The codec is not in the program, so the image already holds one in its slot.
        var image = new byte[Dm32Codec.SlotOffset + 0x1000];
        new Random(32).NextBytes(image);
        "DDRC"u8.CopyTo(image.AsSpan(Dm32Codec.SlotOffset));
        // Merge gives the image the loader sends; the file is then compared against it.
        var merged = Dm32Codec.Merge(image);
        using (var radio = new StandInRadio(StandInRadio.Stub("--dm32 " + flash)))
        using (var loader = new Dm32Loader(radio.Port))
        {
            Assert.True(loader.WaitForBootloader(TimeSpan.FromSeconds(10)));
            loader.Flash(merged, new Progress<double>());
        }
        var kept = File.ReadAllBytes(flash);
        // Only the first merged.Length bytes are compared, since the flash file may be longer.
        Assert.Equal(merged, kept[..merged.Length]);
        Assert.True(Dm32Codec.InImage(kept));
    }

    [Fact]
    public void SilentPortIsNoBootloader()
    {
        using var silent = new StandInRadio("sleep 30");
        using var loader = new Dm32Loader(silent.Port);
        // The one-second wait runs out against a process that never speaks on the port.
        Assert.False(loader.WaitForBootloader(TimeSpan.FromSeconds(1)));
    }
}
