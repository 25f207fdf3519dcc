/*
 * Checks the programmable key map held in a flash image. Reading a blank image gives the default
 * functions and says they didn't come from the radio; once written and read back, the assignment
 * survives and is marked as from the radio. Check flags a function put on a press that can't carry
 * it, and Slots depends on the layout flags.
 */
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Keys;

namespace Calrivik.Cps.Tests;

public class KeysTests
{
    [Fact]
    public void AssignmentSurvivesImageMapImage()
    {
        var image = new Image();
        var map = KeyMap.Read(image);
        Assert.False(map.FromRadio);
        Assert.Equal(KeyMap.Defaults, map.Functions);

        // Slot 16 is changed so the write has something other than the defaults to carry.
        map.Functions[16] = 16384 + 5;
        map.Write(image);
        var again = KeyMap.Read(image);

        Assert.True(again.FromRadio);
        Assert.Equal(map.Functions, again.Functions);
        // The key region's last byte is still 0xFF after the write.
        Assert.Equal(0xFF, image[Image.Keys][^1]);
    }

    [Fact]
    public void CheckCatchesMonitorOnWrongPress()
    {
        var map = KeyMap.Read(new Image());
        // With no firmware version there is nothing to check against, so no problems come back.
        Assert.Empty(map.Check(null));

        map.Functions[0] = KeyFunctions.MonitorHold;
        // MonitorHold on slot 0, the short press of P1, is reported for this firmware with the
        // presses where it is allowed.
        Assert.Equal("P1 коротко: «Монитор (пока зажата)» ставится на долгое нажатие P1 или P2",
            Assert.Single(map.Check("1.7.0 MD9600V4")));
    }

    [Theory]
    [InlineData(false, false, 16)]
    [InlineData(true, false, 22)]
    [InlineData(false, true, 22)]
    public void SlotsFollowLayout(bool mixed, bool mic, int count)
    {
        var slots = KeyMap.Slots(mixed, mic).ToList();
        Assert.Equal(count, slots.Count);
        // Slot 16 only exists in the mixed layout; both the mixed and the microphone layout give
        // 22 slots instead of 16.
        Assert.Equal(mixed, slots.Contains(16));
        Assert.Equal(mic, slots.Any(KeyMap.IsMicSlot));
    }
}
