/*
 * Reads and writes the radio's contact directory image. The image is a 32-byte header followed by
 * fixed 96-byte records; the header holds the "VBOK" tag, version byte 1, the record size and a
 * little-endian entry count. BookEntry is the directory's view of a ContactRecord and converts
 * both ways. Parse uses CountIn to reject a foreign or erased header before it decodes any record.
 * Build produces a fresh, sector-aligned image, and Problem checks an entry against the id range
 * and the field limits that Build would otherwise enforce by cutting bytes.
 */
namespace Calrivik.Cps.Contacts;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Calrivik.Cps.Codeplug;

/// <summary>Содержимое справочника в EMMC (0x00E0_0000): заголовок «VBOK» и запись по 96 байт — ID, позывной, имя, город, заметка.</summary>
public sealed class BookEntry
{
    public uint Id { get; set; }
    public string Callsign { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>
    /// Remarks maps to Note. The record's type, state, country and timeslot are not kept.
    /// </summary>
    public static BookEntry From(ContactRecord r) => new()
    {
        Id = r.Id, Callsign = r.Callsign, Name = r.Name, City = r.City, Note = r.Remarks,
    };

    /// <summary>
    /// Every directory entry becomes a private contact, whatever type it came from.
    /// </summary>
    public ContactRecord ToRecord() => new()
    {
        Id = Id, Type = CallType.Private, Callsign = Callsign, Name = Name, City = City, Remarks = Note,
    };
}

public static class ContactBook
{
    /// <summary>
    /// The order and sizes match the field checks in Problem and the record slices in Parse and
    /// Build: callsign 10, name 30, city 20 and note 32 bytes. Together with the 4-byte id they
    /// fill the 96-byte record.
    /// </summary>
    public static readonly (string Label, int Size)[] Limits =
    { ("Позывной", 10), ("Имя", 30), ("Город", 20), ("Заметка", 32) };

    public const uint Address = 0x00E0_0000;

    public const int Size = 917_504;
    public const int HeaderSize = 32;
    public const int RecordSize = 96;
    /// <summary>
    /// (917504 - 32) / 96 = 9557 records exactly.
    /// </summary>
    public const int MaxEntries = (Size - HeaderSize) / RecordSize;
    public const int SectorSize = Flash4K.SectorSize;

    /// <summary>Сколько записей в уже записанной памяти; -1, если заголовок не наш.</summary>
    public static int CountIn(ReadOnlySpan<byte> header)
    {
        // Erased memory starts with 0xFF bytes and fails the tag check, so it reads as -1. The
        // count sits at offset 8, which is why at least 12 bytes are required.
        if (header.Length < 12 || header[0] != 'V' || header[1] != 'B' || header[2] != 'O' || header[3] != 'K'
            || header[4] != 1 || header[5] != RecordSize)
        {
            return -1;
        }
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8));
        // A count above MaxEntries is treated as a foreign header rather than clamped.
        return count <= MaxEntries ? (int)count : -1;
    }

    /// <summary>Длина справочника с записями, округлённая вверх до целого сектора.</summary>
    public static int LengthFor(int entries) =>
        (((HeaderSize + entries * RecordSize) + SectorSize - 1) / SectorSize) * SectorSize;

    /// <summary>Читает записанный справочник. 0xFF — память чистая, записей нет.</summary>
    public static List<BookEntry> Parse(byte[]? book)
    {
        var list = new List<BookEntry>();
        // Null input or a rejected header gives a count of -1, so the loop never runs and an empty
        // list comes back.
        var count = book == null ? -1 : CountIn(book);
        // The length test stops at the last record that lies fully inside the buffer. A buffer
        // shorter than the header's count therefore yields fewer entries instead of throwing.
        for (var i = 0; i < count && HeaderSize + ((i + 1) * RecordSize) <= book!.Length; i++)
        {
            var rec = book.AsSpan(HeaderSize + (i * RecordSize), RecordSize);
            list.Add(new BookEntry
            {
                Id = BinaryPrimitives.ReadUInt32LittleEndian(rec),
                Callsign = Field(rec.Slice(4, 10)),
                Name = Field(rec.Slice(14, 30)),
                City = Field(rec.Slice(44, 20)),
                Note = Field(rec.Slice(64, 32)),
            });
        }
        return list;
    }

    /// <summary>Собирает справочник с нуля. Записи с одним ID — одна: последняя правка.</summary>
    public static byte[] Build(IEnumerable<BookEntry> entries)
    {
        // Entries with id 0 are dropped. For a repeated id the last one in input order wins, and
        // the stored records are sorted by id.
        var list = entries.Where(e => e.Id != 0).GroupBy(e => e.Id).Select(g => g.Last()).OrderBy(e => e.Id).ToList();
        if (list.Count > MaxEntries)
        {
            throw new InvalidOperationException($"В справочник помещается {MaxEntries} записей, а их {list.Count}");
        }

        // Rounded up to a whole sector: with a 4096-byte sector, 10 entries need 992 bytes and get
        // 4096.
        var all = new byte[LengthFor(list.Count)];
        // The tail between the last record and the sector boundary stays 0xFF. The header and each
        // record are cleared next, so unused field bytes become zero terminators.
        all.AsSpan().Fill(0xFF);
        var header = all.AsSpan(0, HeaderSize);
        header.Clear();
        "VBOK"u8.CopyTo(header);
        header[4] = 1;
        header[5] = RecordSize;
        // Header bytes 6-7 and 12-31 stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(8), (uint)list.Count);

        for (var i = 0; i < list.Count; i++)
        {
            var rec = all.AsSpan(HeaderSize + (i * RecordSize), RecordSize);
            rec.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(rec, list[i].Id);
            Put(rec.Slice(4, 10), list[i].Callsign);
            Put(rec.Slice(14, 30), list[i].Name);
            Put(rec.Slice(44, 20), list[i].City);
            Put(rec.Slice(64, 32), list[i].Note);
        }
        return all;
    }

    /// <summary>Что не влезает в справочник рации: пусто строкой, иначе — по-русски.</summary>
    public static string Problem(BookEntry e)
    {
        // Id 0 is rejected because Build drops such entries; ids above CodeplugData.MaxDmrId are
        // rejected too.
        if (e.Id is 0 or > CodeplugData.MaxDmrId)
        {
            return "ID от 1 до 16777215";
        }
        var fields = new[] { e.Callsign, e.Name, e.City, e.Note };
        // Only the first failing field is reported. A field must pass Text.Fits and also encode
        // within its byte limit, since Put would otherwise cut it without notice.
        for (var i = 0; i < fields.Length; i++)
        {
            if (!Text.Fits(fields[i]))
            {
                return $"{Limits[i].Label}: символы, которых рация не покажет";
            }
            if (Text.Bytes(fields[i]).Length > Limits[i].Size)
            {
                return $"{Limits[i].Label}: не длиннее {Limits[i].Size} знаков";
            }
        }
        return "";
    }

    private static string Field(ReadOnlySpan<byte> f)
    {
        // A field filled to its full width has no zero byte, so the whole span is decoded.
        var n = f.IndexOf((byte)0);
        return Text.FromBytes(n < 0 ? f : f.Slice(0, n));
    }

    private static void Put(Span<byte> field, string value)
    {
        var b = Text.Bytes(value.Trim());
        // At most the field width in bytes is copied. The record was cleared first, so a shorter
        // value ends with zero bytes.
        b.AsSpan(0, Math.Min(b.Length, field.Length)).CopyTo(field);
    }
}
