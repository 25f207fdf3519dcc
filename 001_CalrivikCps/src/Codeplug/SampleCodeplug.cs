/*
 * Builds a fixed demonstration codeplug. Fill clears all four collections and adds five channels,
 * three networks, four contacts and one talk group list, cross-linked by number. Book holds sample
 * directory entries, and Logo draws one network's picture. References are plain numbers, so each
 * Contact, TgList and network channel entry must match an Index or Number given here.
 */
using Calrivik.Cps.Contacts;

namespace Calrivik.Cps.Codeplug;

/// <summary>Готовый образец для первого запуска: цифровые и аналоговые каналы, три сети, контакты и список групп.</summary>
public static class SampleCodeplug
{
    /// <summary>Образец справочника абонентов.</summary>
    public static readonly BookEntry[] Book =
    [
        new() { Id = 2509990, Callsign = "N0CAL1", Name = "Пётр", City = "Нерюнгри", Note = "ретранслятор на Горном" },
        new() { Id = 2509992, Callsign = "N0CAL2", Name = "Иван", City = "Алдан", Note = "" },
        new() { Id = 2509980, Callsign = "N0CAL3", Name = "Николай Иванович", City = "Якутск", Note = "по вечерам на 145.500" },
    ];

    public static void Fill(CodeplugData cp)
    {
        cp.Channels.Clear(); //образец заменяет всё, что было
        cp.Networks.Clear();
        cp.ContactList.Clear();
        cp.TgListList.Clear();
        // Frequencies use the CSV import's 10 Hz units, so 43992500 is 439.925 MHz. Contact = 1 is
        // the contact with Index 1, SMK-DMR.
        cp.Channels.Add(new Channel { Number = 1, Name = "Calrivik S1 SMK", Mode = ChannelMode.Dmr, RxFreq = 43992500, TxFreq = 43232500, Contact = 1, Power = 9 });
        cp.Channels.Add(new Channel { Number = 2, Name = "Calrivik S2 BM", Mode = ChannelMode.Dmr, RxFreq = 43992500, TxFreq = 43232500, Timeslot2 = true, Contact = 2 });
        cp.Channels.Add(new Channel { Number = 3, Name = "MiniDMR Алдан", Mode = ChannelMode.Dmr, RxFreq = 43880000,TxFreq = 43880000, Contact = 1 });
        cp.Channels.Add(new Channel { Number = 4, Name = "Алдан FM", Mode = ChannelMode.Fm, RxFreq = 14550000, TxFreq = 14550000, RxTone = 885, TxTone = 885, Wide = true });
        cp.Channels.Add(new Channel { Number = 5, Name = "PMR 1", Mode = ChannelMode.Fm, RxFreq = 44600625, TxFreq = 44600625 });
        // Networks list channel Numbers, not positions: 1 and 2 here, 3 in the next network and 4
        // and 5 in the last.
        cp.Networks.Add(new Network { Index = 0, Name = "DMRconnect" }); cp.Networks[0].Channels.AddRange([1, 2]);
        cp.Networks.Add(new Network { Index = 1, Name = "MiniDMR", Logo = Logo() }); cp.Networks[1].Channels.Add(3);
        cp.Networks.Add(new Network { Index = 2, Name = "Симплекс" }); cp.Networks[2].Channels.AddRange([4, 5]);
        cp.ContactList.Add(new Contact { Index = 1, Name = "SMK-DMR", Number = 6, Type = CallType.Group });
        cp.ContactList.Add(new Contact { Index = 2, Name = "Россия", Number = 2501, Type = CallType.Group });
        cp.ContactList.Add(new Contact { Index = 3, Name = "Якутия", Number = 25014, Type = CallType.Group });
        cp.ContactList.Add(new Contact { Index = 4, Name = "N0CAL2 Иван", Number = 2509992, Type = CallType.Private, TimeslotOverride = 1 }); //слот задан самим контактом
        cp.TgListList.Add(new TgList { Index = 1, Name = "Якутия" }); cp.TgListList[0].Contacts.AddRange([2, 3]);
        // Channels[1] is list position 1, the channel numbered 2; TgList = 1 is the list with
        // Index 1.
        cp.Channels[1].TgList = 1;
    }

    /// <summary>Картинка 32×32: круг с поперечной полосой, вне круга — фон.</summary>
    public static ushort[] Logo()
    {
        var bits = new ushort[NetworkLogos.Pixels];
        for (int n = 0; n < bits.Length; n++)
        {
            int x = n % NetworkLogos.Size, y = n / NetworkLogos.Size;
            // Doubling and subtracting 31 puts pixel centres on odd coordinates from -31 to 31, so
            // the test below is a circle of radius 15.5 pixels. Column 0 has u = -31 and an odd v,
            // so the sum exceeds 31² and the whole column falls outside.
            int u = 2*x - 31, v = 2*y - 31;
            // Outside the radius, the transparency key fills the background. The band covers rows 14–17 and
            // columns 8–23, in 16-bit colour values.
            bits[n] = u*u + v*v > 31 * 31 ? NetworkLogos.Transparent : y is >= 14 and <= 17 && x is > 7 and < 24 ? (ushort)0xFFFF : (ushort)0x2B7C;
        }
        return bits;
    }
}
