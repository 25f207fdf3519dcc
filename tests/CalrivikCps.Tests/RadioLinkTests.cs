using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.Tests;

public class RadioLinkTests : IDisposable
{
    /// <summary>
    /// Each test gets its own flash file, deleted in Dispose, so no state carries over between
    /// tests.
    /// </summary>
    private readonly string flash = Path.GetTempFileName();

    public void Dispose() => File.Delete(flash);

    [Fact]
    public void WritesOnlyChangedSectorsAndTheNextRunReadsThemBack()
    {
        var image = new Image();
        var written = new List<uint>();
        using (var radio = new StandInRadio(StandInRadio.Stub(flash)))
        {
            // read as MainWindow.ReadRadio does
            using (var link = RadioLink.Open(radio.Port))
            {
                Assert.Equal("1.2.0", link.ReadInfo().Version);
                link.ShowCpsScreen();
                link.SaveRadioSettings();
                // Regions and areas are stored with the flag set to true as data read from the
                // radio, so they count as the baseline; the edits below, stored with false, are
                // what ChangedSectors then finds.
                foreach (var r in Image.All) image.Set(r, link.ReadFlash(r.Address, r.Length), true);
                image.SetArea(Image.BookArea, link.ReadBook(), true);
                image.SetArea(Image.LogoArea, link.ReadLogos(), true);
                link.CloseCpsScreen();
            }
            image[Image.Eeprom][0x1234] = 0x42;
            image[Image.Keys][5] = 7;
            image.SetArea(Image.BookArea, ContactBook.Build(Enumerable.Range(1, 50)
                .Select(i => new BookEntry { Id = (uint)i, Callsign = "R" + i })), false);
            using (var link = RadioLink.Open(radio.Port))
            {
                // BeginWriting comes first, then only the changed sectors, then ReloadAndRestart.
                link.BeginWriting();
                foreach (var (address, data) in image.ChangedSectors())
                {
                    link.WriteSector(address, data);
                    written.Add(address);
                }
                link.ReloadAndRestart();
            }
        }
        // Only four sectors are written, for the three edits, in the order ChangedSectors gives
        // them; the logos and everything else untouched are skipped.
        Assert.Equal([0x1000u, 0xEE0000u, 0xE00000u, 0xE01000u], written);

        using (var radio = new StandInRadio(StandInRadio.Stub(flash)))
        using (var link = RadioLink.Open(radio.Port))
        {
            foreach (var r in Image.All) Assert.Equal(image[r], link.ReadFlash(r.Address, r.Length));
            Assert.Equal(image.GetArea(Image.BookArea), link.ReadBook());
        }
    }

    [Fact]
    public void SettingOutOfRangeIsClampedAndAnswersTwo()
    {
        using var radio = new StandInRadio(StandInRadio.Stub(flash));
        using var link = RadioLink.Open(radio.Port);
        // 40 is beyond the setting's range, so it is stored as 21 and the link answers 2 instead
        // of an error.
        Assert.Equal(2, link.SetSetting(44, 40));
        Assert.Equal(21, link.ReadSettings().Single(e => e.Id == 44).Value);
    }

    [Fact]
    public void VoicePackIsWrittenAndPromptsTurnedOn()
    {
        using var radio = new StandInRadio(StandInRadio.Stub(flash));
        using var link = RadioLink.Open(radio.Port);
        var pack = VoicePack.Russian();
        VoicePack.Write(link, pack);
        Assert.Equal(pack, link.ReadFlash(VoicePack.Address, pack.Length));
        // Writing the pack also sets the prompts setting, so the voice is heard without a separate
        // step.
        Assert.Equal(VoicePack.VoiceLevel1, link.ReadSettings().Single(e => e.Id == VoicePack.PromptsSetting).Value);
    }

    [Fact]
    public void CalibrationIsSelectedChangedAndSaved()
    {
        using var radio = new StandInRadio(StandInRadio.Stub(flash));
        using var link = RadioLink.Open(radio.Port);
        link.OpenCalibration();
        // Frequency point 3, power level 2 is selected before its power is set to 77.
        Assert.True(link.SelectCalibration(3, 2));
        Assert.True(link.SetCalibrationPower(3, 2, 77));
        var open = link.ReadCalibration();
        // While the menu is open, the reading reflects the selection.
        Assert.Equal((true, 3, 2), (open.MenuOpen, open.SelectedFrequency, open.SelectedLevel));
        Assert.True(link.SaveCalibration());
        link.CloseCalibration();
        var closed = link.ReadCalibration();
        // After save and close, the menu is shown closed and the new power stays in the table.
        Assert.Equal((false, 77), (closed.MenuOpen, closed.Power[3, 2]));
    }

    [Fact]
    public void UpdateIsTakenAndTheRadioThenNamesItsVersion()
    {
        var bytes = new byte[FirmwareImage.CodecOffset + FirmwareImage.CodecSize];
        BitConverter.GetBytes(0x20001000u).CopyTo(bytes, 0);
        // The reset vector sits inside the application area, so FromBytes accepts the image.
        BitConverter.GetBytes(FirmwareImage.ApplicationBase + 0x101).CopyTo(bytes, 4);
        "Calrivik 1.3.0\0"u8.CopyTo(bytes.AsSpan(0x400));
        var image = FirmwareImage.FromBytes(bytes).Padded();
        using (var radio = new StandInRadio(StandInRadio.Stub(flash)))
        using (var link = RadioLink.Open(radio.Port))
        {
            Assert.Equal("1.2.0", link.ReadInfo().Version);
            link.UpdateFirmware(image, new Progress<double>());
        }
        using var again = new StandInRadio(StandInRadio.Stub(flash));
        Assert.Equal("1.3.0", RadioLink.Open(again.Port).ReadInfo().Version);
    }

    [Fact]
    public void OpenThrowsWhenNothingAnswers()
    {
        using var silent = new StandInRadio("sleep 30");
        // With a process that never answers, Open gives up with a timeout rather than hanging.
        Assert.Throws<TimeoutException>(() => RadioLink.Open(silent.Port));
    }
}
