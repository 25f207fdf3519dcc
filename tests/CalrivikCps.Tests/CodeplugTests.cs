/*
 * Tests for the codeplug image and its CSV imports. They cover a full round trip through a saved
 * file and show that only the edited sector is written back afterwards. They also cover how
 * contact names are stored, how an erased image parses, and how the tracking of changed areas
 * works. The last two tests import OpenGD77 CSV folders and check the resulting counts, values,
 * cross-references and problem reports.
 */
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.Tests;

public class CodeplugTests
{
    /// <summary>
    /// Builds an image in which every region is filled with 0xFF. The erased-image test shows that
    /// Parse reports such an image as WasErased.
    /// </summary>
    internal static Image Blank()
    {
        var img = new Image();
        foreach (var r in Image.All) img.Set(r, Enumerable.Repeat((byte)0xFF, r.Length).ToArray(), true);
        return img;
    }

    [Fact]
    public void SampleSurvivesFileAndOnlyTheEditedSectorIsWritten()
    {
        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp);
        cp.General.Callsign = "N0CAL";
        cp.General.DmrId = 2509990;
        // Channel 4 is given unusual values in many fields, so that the round trip also checks
        // fields that SampleCodeplug probably leaves at their defaults.
        var pmr = cp.Channels[4];
        (pmr.RxOnly, pmr.SkipInNetworkScan, pmr.OwnDmrId, pmr.Squelch, pmr.TotSeconds15, pmr.TxTone, pmr.ColourCode) = (true, true, 2509990, 5, 4, 0x8023, 7);
        var img = Blank();
        cp.WriteTo(img);
        var path = Path.GetTempFileName();
        img.Save(path);
        var loaded = Image.Load(path);
        File.Delete(path);

        var back = CodeplugData.Parse(loaded);
        Assert.False(back.WasErased);
        Assert.Equal(("N0CAL", 2509990u), (back.General.Callsign, back.General.DmrId));
        Assert.Equal(cp.Channels.Select(c => (c.Number, c.Name, c.Mode, c.RxFreq, c.TxFreq, c.Timeslot2, c.Contact, c.TgList, c.RxTone, c.Wide, c.Power, c.RxOnly, c.SkipInAllScan, c.SkipInNetworkScan, c.OwnDmrId, c.Squelch, c.TotSeconds15, c.TxTone, c.ColourCode)),
            back.Channels.Select(c => (c.Number, c.Name, c.Mode, c.RxFreq, c.TxFreq, c.Timeslot2, c.Contact, c.TgList, c.RxTone, c.Wide, c.Power, c.RxOnly, c.SkipInAllScan, c.SkipInNetworkScan, c.OwnDmrId, c.Squelch, c.TotSeconds15, c.TxTone, c.ColourCode)));
        Assert.Equal(cp.Networks.Select(n => (n.Index, n.Name, string.Join(",", n.Channels))),
            back.Networks.Select(n => (n.Index, n.Name, string.Join(",", n.Channels))));
        Assert.Equal(cp.ContactList.Select(c => (c.Index, c.Name, c.Number, c.Type, c.TimeslotOverride)),
            back.ContactList.Select(c => (c.Index, c.Name, c.Number, c.Type, c.TimeslotOverride)));
        Assert.Equal([2, 3], Assert.Single(back.TgListList).Contacts);

        // MarkWritten sets the loaded state as the baseline, so ChangedSectors then reports only
        // what the edit below changes.
        loaded.MarkWritten();
        back.Channels[0].Name = "Другое имя";
        back.WriteTo(loaded);
        // Channel 1 is bank 0 slot 0: EEPROM 0x3780 + 0x10, inside sector 0x3000.
        var (address, data) = Assert.Single(loaded.ChangedSectors());
        Assert.Equal(0x3000u, address);
        // The name field lies at 0x3790, and 0x3790 − 0x3000 = 0x790 within the sector data.
        Assert.Equal("Другое имя", Text.Read(data.AsSpan(0x790, 0x10)));
    }

    [Fact]
    public void ContactWithoutNameIsWrittenUnderItsNumber()
    {
        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp);
        cp.ContactList[0].Name = "";
        var img = Blank();
        cp.WriteTo(img);
        // The contact is looked up by its Index, so the test does not depend on where it sits in
        // the parsed list.
        var back = CodeplugData.Parse(img).ContactList.Single(c => c.Index == cp.ContactList[0].Index);
        Assert.Equal(back.Number.ToString(), back.Name);
    }

    [Fact]
    public void NameFillingTheFieldAndEndingInYaGivesOnlyItsLastLetterToTheTerminator()
    {
        var field = new byte[16];
        // The name has 16 letters and the field has 16 bytes, so reading it back returns only the
        // first 15 letters.
        Text.Write(field, "Абвгдежзийклмняя");
        Assert.Equal("Абвгдежзийклмня", Text.Read(field));
    }

    [Fact]
    public void ErasedImageParsesEmptyAndGrownAreaTailCountsAsChanged()
    {
        var img = Blank();
        Assert.True(CodeplugData.Parse(img).WasErased);
        // The first call, with true, sets a 4096-byte baseline. The second call grows the area to
        // 8192 zero bytes. Because the first 4096 bytes are the same, only the new tail is
        // reported, as a single sector at Address + 4096.
        img.SetArea(Image.BookArea, new byte[4096], true);
        img.SetArea(Image.BookArea, new byte[8192], false);
        var (address, _) = Assert.Single(img.ChangedSectors());
        Assert.Equal(Image.BookArea.Address + 4096, address);
        // Setting LogoArea to 100 bytes is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => img.SetArea(Image.LogoArea, new byte[100], false));
    }

    [Fact]
    public void OpenGd77ExportImportsWithNamesResolved()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "Contacts.csv"), "Contact Name,ID,ID Type,TS Override\nRussia,2501,Group,Disabled\nIvan,2509992,Private,2\nBad,x,Group,\n");
        File.WriteAllText(Path.Combine(dir, "TG_Lists.csv"), "TG List Name,Contact1,Contact2\nRU,russia,Nobody\n");
        File.WriteAllText(Path.Combine(dir, "Channels.csv"),
            "Channel Name,Channel Type,Rx Frequency,Tx Frequency,Bandwidth (kHz),Colour Code,Timeslot,Contact,TG List,RX Tone,TX Tone,Power,TOT\n" +
            "DMR RU,Digital,439.925,432.325,12.5,3,2,Russia,RU,,,P5,20\n" +
            "FM,Analogue,\"145,500\",,25,,,Russia,RU,88.5,D023N,,\n" +
            "Broken,Analogue,abc,,,,,,,,,,\n");
        File.WriteAllText(Path.Combine(dir, "Zones.csv"), "Zone Name,Channel1,Channel2\nZ,fm,DMR RU\n");
        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp);

        var res = OpenGd77Csv.Import(cp, dir);
        Directory.Delete(dir, true);

        // Each count leaves out the rejected row: "Broken" from channels and "Bad" from contacts.
        Assert.Equal((2, 1, 2, 1), (res.Channels, res.Networks, res.Contacts, res.TgLists));
        Assert.Equal(3, res.Problems.Count); // ID «x», контакт «Nobody», частота «abc»
        Assert.Equal((2, CallType.Private, (byte)2), (cp.ContactList[1].Index, cp.ContactList[1].Type, cp.ContactList[1].TimeslotOverride));
        // "russia" resolves to contact 1 even though the case differs, and the unknown "Nobody" is
        // dropped from the list.
        Assert.Equal([1], cp.TgListList[0].Contacts);
        var d = cp.Channels[0];
        // 439.925 is stored as 43992500, timeslot 2 sets Timeslot2, P5 gives Power 5 and a TOT of
        // 20 gives TotSeconds15 2.
        Assert.Equal((ChannelMode.Dmr, 43992500u, 43232500u, (byte)3, true, 1, 1, (byte)5, (byte)2),
            (d.Mode, d.RxFreq, d.TxFreq, d.ColourCode, d.Timeslot2, d.Contact, d.TgList, d.Power, d.TotSeconds15));
        var f = cp.Channels[1];
        // "145,500", written with a decimal comma, gives 14550000. The empty Tx copies Rx and
        // bandwidth 25 sets Wide. The analogue channel gets no contact or TG list even though both
        // are given. 88.5 becomes 885 and D023N becomes 0x8023.
        Assert.Equal((ChannelMode.Fm, 14550000u, 14550000u, true, 0, 0, (ushort)885, (ushort)0x8023),
            (f.Mode, f.RxFreq, f.TxFreq, f.Wide, f.Contact, f.TgList, f.RxTone, f.TxTone));
        // Zone member "fm" resolves to channel 2 despite the different case, and the order in the
        // zone is kept.
        Assert.Equal([2, 1], cp.Networks.Single().Channels);
    }

    [Fact]
    public void OpenGd77ChannelsWithoutZonesDropStaleNetworks()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Semicolons outnumber commas in the header, so ';' is the separator; the file is Windows-1251.
        File.WriteAllBytes(Path.Combine(dir, "Channels.csv"), Text.Bytes("Channel Name;Channel Type;Rx Frequency\nКанал;Analogue;446,00625\n"));
        var cp = new CodeplugData();
        SampleCodeplug.Fill(cp);

        var res = OpenGd77Csv.Import(cp, dir);
        Directory.Delete(dir, true);

        // -1 for contacts and TG lists marks that those files were absent. No Zones.csv means 0
        // networks, and the networks from SampleCodeplug are removed.
        Assert.Equal((1, 0, -1, -1), (res.Channels, res.Networks, res.Contacts, res.TgLists));
        Assert.Empty(cp.Networks);
        Assert.Single(res.Problems);
        // The decimal comma in "446,00625" gives 44600625.
        Assert.Equal(("Канал", 44600625u), (cp.Channels[0].Name, cp.Channels[0].RxFreq));
    }
}
