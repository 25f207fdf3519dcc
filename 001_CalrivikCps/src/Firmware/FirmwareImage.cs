using System.Buffers.Binary;

namespace Calrivik.Cps.Firmware;

public sealed class FirmwareImage
{
    public const uint ApplicationBase = 0x0800C000;
    public const int CodecOffset = 430972;
    public const int CodecSize = 297904;
    public const int MaxSize = 999424;
    public const int Dm32MaxSize = 999424;

    public byte[] Bytes { get; }

    private FirmwareImage(byte[] bytes) => Bytes = bytes;

    public static FirmwareImage Load(string path) => FromBytes(File.ReadAllBytes(path));

    /// <summary>Прошивка для DM-32.</summary>
    public bool IsDm32 => FirmwareVariant.IsDm32(FirmwareVariant.Of(Version));

    /// <summary>
    /// DM-32 images are checked first because they skip both the size floor and the vector-table
    /// check that every other build must pass.
    /// </summary>
    public static FirmwareImage FromBytes(byte[] bytes)
    {
        var image = new FirmwareImage(bytes);
        if (image.IsDm32)
        {
            if (bytes.Length > Dm32MaxSize)
                throw new InvalidDataException("Прошивка для DM-32 больше места под неё в рации");
            // The caller's array is cloned, so later changes to it do not reach this image.
            return new FirmwareImage((byte[])bytes.Clone());
        }
        // The lower bound is CodecOffset + CodecSize = 728876 bytes, so the codec slice read by
        // HasCodec always fits inside the image.
        if (bytes.Length is < CodecOffset + CodecSize or > MaxSize)
            throw new InvalidDataException("Это не прошивка для MD-UV380: размер не тот");
        // В начале лежит таблица векторов: указатель стека в ОЗУ и адрес
        // сброса внутри образа, загруженного в ApplicationBase.
        var initial = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        var reset = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        // The initial stack pointer must lie in the 0x2000_0000 RAM region. The reset address must
        // fall inside the image as mapped at 0x0800C000.
        var looksLikeTable =
            (initial & 0xFFF00000) == 0x20000000
            && reset >= ApplicationBase && reset < ApplicationBase + (uint)bytes.Length;
        if (!looksLikeTable)
            throw new InvalidDataException("Это не прошивка для MD-UV380: в начале нет таблицы векторов");
        return new FirmwareImage((byte[])bytes.Clone());
    }

    /// <summary>
    /// Похоже ли содержимое на кодек DMR: в нём больше 200 разных байтов.
    /// </summary>
    public static bool CodecLooksPresent(ReadOnlySpan<byte> codec)
    {
        // Scanning stops as soon as the 201st distinct byte value appears, so a real codec rarely
        // needs a full pass.
        var seen = new HashSet<byte>();
        foreach (var b in codec)
        {
            seen.Add(b);
            if (seen.Count > 200) return true;
        }
        return false;
    }

    /// <summary>Есть ли в образе кодек DMR; в прошивке DM-32 его ищет Dm32Codec.</summary>
    public bool HasCodec => IsDm32 ? Dm32Codec.InImage(Bytes) : CodecLooksPresent(Bytes.AsSpan(CodecOffset, CodecSize));

    /// <summary>Образ, дополненный байтами FF до длины, кратной четырём.</summary>
    public byte[] Padded()
    {
        // This rounds the length up to a multiple of four, for example 10 → 12 and 12 → 12. The
        // extra bytes stay 0xFF.
        var bytes = new byte[(Bytes.Length + 3) & ~3];
        Array.Fill(bytes, (byte)0xFF);
        Bytes.CopyTo(bytes, 0);
        return bytes;
    }

    public byte[] WithCodec(ReadOnlySpan<byte> codec)
    {
        if (codec.Length != CodecSize || !CodecLooksPresent(codec))
            throw new InvalidDataException("В рации нет кодека DMR: прошивка без него не будет работать в DMR");
        var bytes = new byte[(Bytes.Length + 3) & ~3];
        Array.Fill(bytes, (byte)0xFF);
        Bytes.CopyTo(bytes, 0);
        // The codec is written after padding, so it overwrites both the image bytes and the fill
        // at CodecOffset.
        codec.CopyTo(bytes.AsSpan(CodecOffset));
        return bytes;
    }

    /// <summary>
    /// Версия прошивки: текст после первой строки «<c>Calrivik </c>» в образе,
    /// за которой идёт цифра.
    /// </summary>
    public string? Version
    {
        get
        {
            var tag = "Calrivik "u8;
            var start = -1;
            for (var from = 0; from < Bytes.Length;)
            {
                var i = Bytes.AsSpan(from).IndexOf(tag);
                if (i < 0) break;
                i += from;
                var digit = i + tag.Length;
                if (digit < Bytes.Length && Bytes[digit] is >= (byte)'0' and <= (byte)'9') { start = i; break; }
                // If "Calrivik " is not followed by a digit, the search resumes just past that match.
                from = digit;
            }
            if (start < 0) return null;
            var end = start + tag.Length;
            while (end < Bytes.Length && end - start < 32 && Bytes[end] is >= 32 and < 127) end++;
            return System.Text.Encoding.ASCII.GetString(Bytes, start + tag.Length, end - start - tag.Length);
        }
    }
}
