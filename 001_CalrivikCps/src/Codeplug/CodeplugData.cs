/*
 * Converts between a raw Image and an editable model of a codeplug: general settings, up to 1024
 * channels in eight banks, 68 networks, 1024 contacts and 76 talkgroup lists. Parse either flags
 * an all-0xFF image as erased or runs the Read methods. WriteTo runs the matching Write methods in
 * the same section order against an image, touching only modelled fields, presence bits and length
 * bytes, so the image's other bytes keep their values. Channels and contacts keep a copy of their
 * raw record, so unmodelled bytes inside a record are copied back on write. Networks refer to
 * channels by Number, which Renumber and SortNetwork rewrite in the model only.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Calrivik.Cps.Codeplug;

/// <summary>
/// Содержимое кодоплага по семантике CPS, без сырых байтов: каналы (с полями), зоны голосования,
/// контакты, списки передачи и общие настройки. Прочитанный Image поэлементно раскладывается на
/// известные смещения, остальное сохраняется вырезками сырьём и кладётся обратно на те же места.
/// </summary>
public sealed class CodeplugData
{
    /// <summary>
    /// Region offsets: GeneralSettings, ChannelHeaderEeprom, ZoneInUse and ZoneList are addressed
    /// through Image.At, the other four through Image.AtLogicalFlash.
    /// </summary>
    const uint GeneralSettings = 0xE0;
    const uint ChannelHeaderEeprom = 0x3780;
    const uint ZoneInUse = 0x8010;
    const uint ZoneList = 0x8030;
    const uint ChannelHeaderFlash = 0x7B1B0;
    const uint Contacts = 0x87620;
    const uint TgListLengths = 0x8D620;
    const uint TgLists = 0x8D6A0;

    /// <summary>
    /// The sizes match the region layouts: 128 channels of 56 bytes fill the 0x1C00-byte bank data
    /// area, a 176-byte network is a 16-byte name plus 80 two-byte channel numbers, and an 80-byte
    /// talkgroup list is a 16-byte name plus 32 two-byte entries.
    /// </summary>
    public const int ChannelSize = 56;
    public const int ChannelsPerBank = 128;
    public const int MaxChannels = 1024;
    public const int ContactSize = 24;
    public const int MaxContacts = 1024;
    public const int ZoneSize = 176;
    public const int MaxNetworks = 68;
    public const int ChannelsPerNetwork = 80;
    public const int TgListSize = 80;
    public const int MaxTgLists = 76;
    public const int ContactsPerTgList = 32;
    /// <summary>
    /// Largest value that fits the three bytes a channel stores its own DMR ID in.
    /// </summary>
    public const uint MaxDmrId = 16_777_215;

    public GeneralSettings General { get; } = new();

    public List<Channel> Channels { get; } = [];

    public List<Network> Networks { get; } = [];

    public List<Contact> ContactList { get; } = [];

    public List<TgList> TgListList { get; } = [];

    // CPS "erases" flash by filling the region header area with 0xFF instead of deleting it.
    public bool WasErased { get; private set; }

    /// <summary>
    /// An erased image yields an empty model with WasErased set and nothing read; otherwise
    /// sections are read in the same order WriteTo writes them.
    /// </summary>
    public static CodeplugData Parse(Image img)
    {
        if (IsErased(img))
        {
            return new CodeplugData { WasErased = true };
        }

        var cp = new CodeplugData();
        cp.ReadGeneral(img);
        cp.ReadChannels(img);
        cp.ReadNetworks(img);
        cp.ReadContacts(img);
        cp.ReadTgLists(img);
        return cp;
    }

    // CPS marks freshly erased flash by filling structured regions with 0xFF instead of
    // deleting them.
    static bool IsErased(Image img) =>
        AllFf(img.At(GeneralSettings, 0x0C)) && // callsign + dmr id
        AllFf(img.At(ChannelHeaderEeprom, 0x10)) && // channel header bits
        AllFf(img.At(ZoneInUse, 0x20)); // network header bits

    /// <summary>
    /// Also returns true for an empty span.
    /// </summary>
    static bool AllFf(Span<byte> b)
    {
        foreach (var x in b)
        {
            if (x != 0xFF)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes into the given image in place, so passing the image this model was parsed from
    /// round-trips everything outside the modelled fields. WriteNetworks can throw after general
    /// settings and channels have already been written.
    /// </summary>
    public void WriteTo(Image img)
    {
        WriteGeneral(img);
        WriteChannels(img);
        WriteNetworks(img);
        WriteContacts(img);
        WriteTgLists(img);
    }

    void ReadGeneral(Image img)
    {
        // Twelve bytes: an 8-byte callsign, then the DMR ID as a big-endian BCD word, e.g. bytes
        // 00 62 87 39 read as 0x00628739 and give 628739.
        var g = img.At(GeneralSettings, 0x0C);
        General.Callsign = Text.Read(g[..8]);
        General.DmrId = Bcd.ToInt(BinaryPrimitives.ReadUInt32BigEndian(g[8..]));
    }

    void WriteGeneral(Image img)
    {
        var g = img.At(GeneralSettings, 0x0C);
        Text.Write(g[..8], General.Callsign);
        BinaryPrimitives.WriteUInt32BigEndian(g[8..], Bcd.FromInt(General.DmrId));
    }

    /// <summary>
    /// Flash banks 1..7 sit back to back, each a 0x10-byte presence bitmap followed by 0x1C00 bytes
    /// of records: bank 1 at 0x7B1B0, bank 2 at 0x7B1B0 + 0x1C10 = 0x7CDC0.
    /// </summary>
    static uint BankHeader(int bank) => (uint)(ChannelHeaderFlash + (bank - 1) * (0x1C00 + 0x10));

    /// <summary>
    /// Bank 0 lives at ChannelHeaderEeprom instead, with the same bitmap-then-records layout.
    /// </summary>
    static Span<byte> BankBits(Image img, int bank) =>
        bank == 0 ? img.At(ChannelHeaderEeprom, 0x10) : img.AtLogicalFlash(BankHeader(bank), 0x10);

    static Span<byte> BankData(Image img, int bank) =>
        bank == 0 ? img.At(ChannelHeaderEeprom + 0x10, 0x1C00) : img.AtLogicalFlash(BankHeader(bank) + 0x10, 0x1C00);

    void ReadChannels(Image img)
    {
        // Bit i%8 of bitmap byte i/8 marks slot i in use, and that slot holds channel
        // bank*128+i+1, e.g. bank 2, slot 5 is bit 5 of byte 0 and channel 262; channels are
        // therefore added in ascending number order.
        for (int bank = 0; bank < MaxChannels / ChannelsPerBank; bank++)
        {
            var bits = BankBits(img, bank);
            var data = BankData(img, bank);
            for (int i = 0; i < ChannelsPerBank; i++)
            {
                if ((bits[i / 8] & 1 << i % 8) == 0)
                {
                    continue;
                }
                var raw = data.Slice(i * ChannelSize, ChannelSize);
                Channels.Add(DecodeChannel(raw, bank * ChannelsPerBank + i + 1));
            }
        }
    }

    /// <summary>
    /// Frequencies are little-endian BCD words, e.g. 0x14550000 decodes to 14550000. Any nonzero
    /// mode byte means DMR. OwnDmrId comes from big-endian bytes 0x27..0x29 only when bit 0x80 of
    /// byte 0x26 is set, otherwise it is 0. Raw keeps the whole 56-byte record for EncodeChannel.
    /// </summary>
    internal static Channel DecodeChannel(ReadOnlySpan<byte> raw, int number)
    {
        byte flags = raw[0x31];
        byte modeFlags = raw[0x33];

        return new Channel
        {
            Number = number,
            Name = Text.Read(raw[..0x10]),
            RxFreq = Bcd.ToInt(BinaryPrimitives.ReadUInt32LittleEndian(raw[0x10..])),
            TxFreq = Bcd.ToInt(BinaryPrimitives.ReadUInt32LittleEndian(raw[0x14..])),
            Mode = raw[0x18] == 0 ? ChannelMode.Fm : ChannelMode.Dmr,
            Power = raw[0x19],
            TotSeconds15 = raw[0x1B],
            RxTone = Tone.FromCodeplug(BinaryPrimitives.ReadUInt16LittleEndian(raw[0x20..])),
            TxTone = Tone.FromCodeplug(BinaryPrimitives.ReadUInt16LittleEndian(raw[0x22..])),
            TgList = raw[0x2B],
            ColourCode = raw[0x2C],
            Contact = BinaryPrimitives.ReadUInt16LittleEndian(raw[0x2E..]),
            Timeslot2 = (flags & 0x40) != 0,
            Wide = (modeFlags & 0x02) != 0,
            RxOnly = (modeFlags & 0x04) != 0,
            SkipInAllScan = (modeFlags & 0x10) != 0,
            SkipInNetworkScan = (modeFlags & 0x20) != 0,
            Squelch = raw[0x37],
            OwnDmrId = (raw[0x26] & 0x80) != 0 ? (uint)raw[0x27] << 16 | (uint)raw[0x28] << 8 | raw[0x29] : 0,
            Raw = raw.ToArray(),
        };
    }

    /// <summary>
    /// Starts from the saved record when it has exactly 56 bytes, so unmodelled bytes survive;
    /// otherwise from zeros. Bytes 0x31 and 0x33 are merged: only bit 0x40 and the bits 0x36 (0x02,
    /// 0x04, 0x10, 0x20) are replaced, the rest stay as copied.
    /// </summary>
    internal static void EncodeChannel(Channel c, Span<byte> raw)
    {
        if (c.Raw.Length == ChannelSize)
        {
            c.Raw.CopyTo(raw);
        }
        else
        {
            raw.Clear();
            raw[0x31] = 0;
            raw[0x37] = 0;
        }
        Text.Write(raw[..0x10], c.Name);
        BinaryPrimitives.WriteUInt32LittleEndian(raw[0x10..], Bcd.FromInt(c.RxFreq));
        BinaryPrimitives.WriteUInt32LittleEndian(raw[0x14..], Bcd.FromInt(c.TxFreq));
        // Every mode other than Fm is stored as 1, matching DecodeChannel's zero test.
        raw[0x18] = c.Mode != ChannelMode.Fm ? (byte)1 : (byte)0;
        raw[0x19] = c.Power;
        raw[0x1B] = c.TotSeconds15;
        BinaryPrimitives.WriteUInt16LittleEndian(raw[0x20..], Tone.ToCodeplug(c.RxTone));
        BinaryPrimitives.WriteUInt16LittleEndian(raw[0x22..], Tone.ToCodeplug(c.TxTone));
        raw[0x2B] = (byte)c.TgList;
        raw[0x2C] = c.ColourCode;
        BinaryPrimitives.WriteUInt16LittleEndian(raw[0x2E..], (ushort)c.Contact);
        raw[0x31] = (byte)(raw[0x31] & ~0x40 | (c.Timeslot2 ? 0x40 : 0));
        byte modeFlags = (byte)(raw[0x33] & ~0x36);
        modeFlags |= (byte)((c.Wide ? 0x02 : 0) | (c.RxOnly ? 0x04 : 0) |
                            (c.SkipInAllScan ? 0x10 : 0) | (c.SkipInNetworkScan ? 0x20 : 0));
        raw[0x33] = modeFlags;
        raw[0x37] = c.Squelch;

        // The ID the record now holds, which is the loaded one whenever the record came from Raw.
        uint loaded = (raw[0x26] & 0x80) != 0
            ? (uint)raw[0x27] << 16 | (uint)raw[0x28] << 8 | raw[0x29]
            : 0;
        // With the ID unchanged and an original record, all four bytes stay as read, including any
        // ID bytes left behind a cleared enable bit.
        if (c.OwnDmrId == loaded && c.Raw.Length == ChannelSize)
        {
            return; // поле не тронуто — байты на месте
        }
        // IDs outside 1..MaxDmrId, including 0, clear the enable bit and zero the ID bytes;
        // otherwise it is stored big-endian, e.g. 1193046 (0x123456) as 12 34 56.
        bool enable = c.OwnDmrId >= 1 && c.OwnDmrId <= MaxDmrId;
        raw[0x26] = (byte)(raw[0x26] & ~0x80 | (enable ? 0x80 : 0));
        raw[0x27] = (byte)(enable ? c.OwnDmrId >> 16 : 0);
        raw[0x28] = (byte)(enable ? c.OwnDmrId >> 8 : 0);
        raw[0x29] = (byte)(enable ? c.OwnDmrId : 0);
    }

    // Сеть хранит номера каналов по порядку слотов, но физической привязки к списку нет:
    // переупорядочивают сами списки, байты каналов не меняются.
    public void SortNetwork(Network net, Comparison<Channel> order)
    {
        // Each entry is paired with the channel of that number; entries without such a channel
        // sort after all others, and OrderBy is stable, so equal entries keep their relative
        // order. Only the number list is replaced.
        var sorted = net.Channels
            .Select(n => (n, ch: Channels.FirstOrDefault(c => c.Number == n)))
            .OrderBy(x => x.ch, Comparer<Channel?>.Create((a, b) =>
                a == null ? b == null ? 0 : 1 : b == null ? -1 : order(a, b)))
            .Select(x => x.n)
            .ToList();
        net.Channels.Clear();
        net.Channels.AddRange(sorted);
    }

    // Нумерация каналов в кодоплаге свободная — в прошивке это лишь ключ. Перенумеровать по
    // списку: новый номер = позиция в order (он станет слотом для индикации), сети перечислены
    // в порядке слотов и следуют той же перенумерации. Порядок списков прежний.
    public void Renumber(Comparison<Channel> order)
    {
        // Channels equal under order keep old-number order via ThenBy. New numbers run 1..Count
        // without gaps, e.g. channels 5, 12, 40 ordered as 40, 5, 12 become 1, 2 and 3
        // respectively. The Channels list keeps its own order.
        var ordered = Channels.OrderBy(c => c, Comparer<Channel>.Create(order))
            .ThenBy(c => c.Number).ToList();
        var map = new Dictionary<int, int>();
        for (int i = 0; i < ordered.Count; i++)
        {
            map[ordered[i].Number] = i + 1;
        }
        foreach (var c in Channels)
        {
            c.Number = map[c.Number];
        }
        foreach (var net in Networks)
        {
            for (int i = 0; i < net.Channels.Count; i++)
            {
                // Network entries naming no existing channel are left as they were.
                if (map.TryGetValue(net.Channels[i], out int number))
                {
                    net.Channels[i] = number;
                }
            }
        }
    }

    /// <summary>
    /// Every slot of all eight banks is visited, so a channel whose Number is outside 1..1024
    /// matches no slot and is not written. ToDictionary throws on duplicate numbers before any bank
    /// changes.
    /// </summary>
    void WriteChannels(Image img)
    {
        // Обратное соответствию при чтении: бит с i-слота (i от 0) банка bank+1 ⇔ номер bank*128+i+1.
        var byNumber = Channels.ToDictionary(c => c.Number);
        for (int bank = 0; bank < MaxChannels / ChannelsPerBank; bank++)
        {
            var bits = BankBits(img, bank);
            var data = BankData(img, bank);
            for (int i = 0; i < ChannelsPerBank; i++)
            {
                int number = bank * ChannelsPerBank + i + 1;
                var raw = data.Slice(i * ChannelSize, ChannelSize);
                if (byNumber.TryGetValue(number, out var c))
                {
                    EncodeChannel(c, raw);
                    bits[i / 8] |= (byte)(1 << i % 8);
                }
                else
                {
                    bits[i / 8] &= (byte)~(1 << i % 8);
                    // Сырые байты удалённого канала не обнуляются: они могут соответствовать
                    // не перезаписанным полям (пп.№17-20, LLHH-сквелч и т.п.), а байты флага/
                    // слота битами не кодируются и на функции не влияют.
                }
            }
        }
    }

    void ReadNetworks(Image img)
    {
        var inUse = img.At(ZoneInUse, 0x20);
        // Only the first 68 of the 256 bits in the 0x20-byte bitmap are slot bits; Index keeps the
        // slot so WriteNetworks can reuse it.
        for (int slot = 0; slot < MaxNetworks; slot++)
        {
            if ((inUse[slot / 8] & 1 << slot % 8) == 0)
            {
                continue;
            }
            var raw = img.At(ZoneList + (uint)(slot * ZoneSize), ZoneSize);
            var net = new Network { Index = slot, Name = Text.Read(raw[..0x10]) };
            for (int i = 0; i < ChannelsPerNetwork; i++)
            {
                // The channel list ends at the first zero entry or after 80 entries.
                int n = BinaryPrimitives.ReadUInt16LittleEndian(raw[(0x10 + i * 2)..]);
                if (n == 0)
                {
                    break;
                }
                net.Channels.Add(n);
            }
            Networks.Add(net);
        }
    }

    /// <summary>
    /// Slots are settled in two passes: networks with an in-range Index claim it first, and a
    /// second claim of the same slot resets that network to -1. Then each network with an
    /// out-of-range Index takes the lowest free slot, e.g. indexes 0, 0, -1 end up as 0, 1, 2. More
    /// than 68 networks throw before any bit here is changed.
    /// </summary>
    void WriteNetworks(Image img)
    {
        var bits = img.At(ZoneInUse, 0x20);
        var used = new HashSet<int>();
        // Сеть без индекса в файле (новая): первый свободный слот.
        foreach (var net in Networks.Where(n => n.Index >= 0 && n.Index < MaxNetworks))
        {
            if (!used.Add(net.Index))
            {
                net.Index = -1; // дубликат входного файла: пересчитать
            }
        }
        foreach (var net in Networks.Where(n => n.Index is < 0 or >= MaxNetworks))
        {
            int slot = Enumerable.Range(0, MaxNetworks).FirstOrDefault(i => !used.Contains(i), -1);
            if (slot < 0)
            {
                throw new InvalidOperationException($"Сетей больше {MaxNetworks}");
            }
            net.Index = slot;
            used.Add(slot);
        }
        for (int slot = 0; slot < MaxNetworks; slot++)
        {
            if (!used.Contains(slot))
            {
                bits[slot / 8] &= (byte)~(1 << slot % 8);
                // Старый образ области (имя, список) не обнуляется — см. WriteChannels.
            }
        }
        for (int flag = MaxNetworks; flag < bits.Length * 8; flag++) // бит без слота
        {
            bits[flag / 8] &= (byte)~(1 << flag % 8);
        }
        foreach (var net in Networks)
        {
            var raw = img.At(ZoneList + (uint)(net.Index * ZoneSize), ZoneSize);
            if (Text.Read(raw[..0x10]) != net.Name)
            {
                // Имя только при изменении: в прошивке листы NULL встречаются и у занятых
                // слотов (строка CPS «EMPTY» ≠ пустая), и одного бита наличия для них мало.
                Text.Write(raw[..0x10], net.Name);
            }
            // All 80 entries are rewritten, zero-padded after the list so the reader stops there;
            // entries past the 80th are not stored.
            for (int i = 0; i < ChannelsPerNetwork; i++)
            {
                ushort n = (ushort)(i < net.Channels.Count ? net.Channels[i] : 0);
                BinaryPrimitives.WriteUInt16LittleEndian(raw[(0x10 + i * 2)..], n);
            }
            bits[net.Index / 8] |= (byte)(1 << net.Index % 8);
        }
    }

    /// <summary>
    /// Index is the 1-based slot, which WriteContacts uses to put the contact back. The number is a
    /// big-endian BCD word, and type bytes above 2 read as 2. In byte 0x17, bit 0x01 means no
    /// timeslot override (0); otherwise bit 0x02 picks the slot, e.g. 0x00 gives 1 and 0x02 gives
    /// 2.
    /// </summary>
    void ReadContacts(Image img)
    {
        for (int i = 0; i < MaxContacts; i++)
        {
            var raw = img.AtLogicalFlash(Contacts + (uint)(i * ContactSize), ContactSize);
            // A first byte of 0xFF or 0 marks an empty contact slot; WriteContacts names a
            // contact without a name by its number, so it is read back.
            if (raw[0] == 0xFF || raw[0] == 0)
            {
                continue;
            }
            byte flag = raw[0x17];
            ContactList.Add(new Contact
            {
                Index = i + 1,
                Name = Text.Read(raw[..0x10]),
                Number = Bcd.ToInt(BinaryPrimitives.ReadUInt32BigEndian(raw[0x10..])),
                Type = (CallType)Math.Min(raw[0x14], (byte)2),
                TimeslotOverride = (byte)((flag & 0x01) != 0 ? 0 : ((flag & 0x02) >> 1) + 1),
                Raw = raw.ToArray(),
            });
        }
    }

    /// <summary>
    /// Contacts are placed by Index, so one outside 1..1024 is not written and duplicate indexes
    /// make ToDictionary throw.
    /// </summary>
    void WriteContacts(Image img)
    {
        var byIndex = ContactList.ToDictionary(c => c.Index);
        for (int i = 0; i < MaxContacts; i++)
        {
            var raw = img.AtLogicalFlash(Contacts + (uint)(i * ContactSize), ContactSize);
            if (!byIndex.TryGetValue(i + 1, out var c))
            {
                if (raw[0] != 0xFF && raw[0] != 0)
                {
                    raw.Fill(0xFF); // слот удалён — как в пустых слотах файла CPS
                }
                continue;
            }
            if (c.Raw.Length == ContactSize)
            {
                c.Raw.CopyTo(raw);
            }
            else
            {
                raw.Fill(0);
            }
            Text.Write(raw[..0x10], c.Name.Length > 0 ? c.Name : c.Number.ToString(CultureInfo.InvariantCulture));
            BinaryPrimitives.WriteUInt32BigEndian(raw[0x10..], Bcd.FromInt(c.Number));
            raw[0x14] = (byte)c.Type;
            // The whole byte 0x17 is replaced, the inverse of ReadContacts: 0 becomes 0x01, 1
            // becomes 0x00, 2 becomes 0x02.
            raw[0x17] = c.TimeslotOverride == 0
                ? (byte)0x01
                : (byte)((c.TimeslotOverride - 1) << 1);
        }
    }

    void ReadTgLists(Image img)
    {
        // A nonzero byte in the 76-byte length table marks a slot in use; entries are then read up
        // to the first zero, not by that length.
        var lengths = img.AtLogicalFlash(TgListLengths, MaxTgLists);
        for (int slot = 0; slot < MaxTgLists; slot++)
        {
            if (lengths[slot] == 0)
            {
                continue;
            }
            var raw = img.AtLogicalFlash(TgLists + (uint)(slot * TgListSize), TgListSize);
            var list = new TgList { Index = slot + 1, Name = Text.Read(raw[..0x10]) };
            for (int i = 0; i < ContactsPerTgList; i++)
            {
                int n = BinaryPrimitives.ReadUInt16LittleEndian(raw[(0x10 + i * 2)..]);
                if (n == 0)
                {
                    break;
                }
                list.Contacts.Add(n);
            }
            TgListList.Add(list);
        }
    }

    /// <summary>
    /// A list with Index outside 1..76 is not written, and a removed slot only has its length
    /// zeroed while its old bytes stay.
    /// </summary>
    void WriteTgLists(Image img)
    {
        var lengths = img.AtLogicalFlash(TgListLengths, MaxTgLists);
        var byIndex = TgListList.ToDictionary(l => l.Index);
        for (int slot = 0; slot < MaxTgLists; slot++)
        {
            var raw = img.AtLogicalFlash(TgLists + (uint)(slot * TgListSize), TgListSize);
            if (!byIndex.TryGetValue(slot + 1, out var list))
            {
                lengths[slot] = 0;
                continue;
            }
            Text.Write(raw[..0x10], list.Name);
            // Clears all 32 two-byte entries so a shorter list ends with zeros.
            raw[0x10..].Clear();
            // At most 32 entries are stored; extras are dropped.
            int count = Math.Min(ContactsPerTgList, list.Contacts.Count);
            for (int i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(raw[(0x10 + i * 2)..], (ushort)list.Contacts[i]);
            }
            // Length is count plus one, so even an empty list stays marked in use: 3 contacts
            // store 4.
            lengths[slot] = (byte)(count + 1);
        }
    }
}
