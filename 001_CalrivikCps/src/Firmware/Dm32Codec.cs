using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace Calrivik.Cps.Firmware;

/// <summary>
/// DMR-кодек DM-32: лежит в программе как ресурс и дописывается в слот
/// краткой прошивки, если его там ещё нет.
/// </summary>
public static class Dm32Codec
{
    /// <summary>Контрольная сумма DMR-кодека — её сверяет <see cref="Bundled"/>.</summary>
    public const string Sha256 =
        "13bebad9267f82acdc791eed37bcefcd8efc1df17f77abaf640d23908a1d9e14";

    /// <summary>Смещение слота кодека на флеше.</summary>
    public const int SlotOffset = 0x0DC000;

    /// <summary>
    /// It is read little-endian, so the bytes on flash spell the ASCII text.
    /// </summary>
    private const uint SlotMagic = 0x43524444; // "DDRC"

    /// <summary>В краткой прошивке уже стоит кодек — записывать незачем.</summary>
    public static bool InImage(ReadOnlySpan<byte> image) =>
        image.Length >= SlotOffset + 4
            && BinaryPrimitives.ReadUInt32LittleEndian(image[SlotOffset..]) == SlotMagic;

    /// <summary>Кодек из программы, сверенный по контрольной сумме.</summary>
    public static byte[] Bundled()
    {
        using var stream = typeof(Dm32Codec).Assembly
            .GetManifestResourceStream("dm32-codec.bin")
            ?? throw new InvalidDataException("В программе нет кодека DMR для DM-32");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var codec = buffer.ToArray();
        // Lowercase hex, so the result matches the Sha256 constant exactly.
        if (Convert.ToHexStringLower(SHA256.HashData(codec)) != Sha256)
            throw new InvalidDataException("Кодек DMR для DM-32 в программе повреждён");
        return codec;
    }

    /// <summary>
    /// Допрошивка краткого образа кодеком на слот — готовый файл для прибора;
    /// если образ уже с кодеком — без изменений.
    /// </summary>
    public static byte[] Merge(ReadOnlySpan<byte> image)
    {
        // This still returns a copy, so the caller always gets its own array.
        if (InImage(image)) return image.ToArray();
        // An image ending exactly at SlotOffset is allowed; anything longer would overlap the
        // codec slot.
        if (image.Length > SlotOffset)
            throw new InvalidDataException("Прошивка DM-32 заходит на место кодека");
        var codec = Bundled();
        // The result always ends with the codec. A 4096-byte codec gives 0x0DC000 + 0x1000 =
        // 0x0DD000 bytes.
        var output = new byte[SlotOffset + codec.Length];
        // Fill before copying so the gap between the end of the image and the slot stays 0xFF,
        // like erased flash; filling afterwards would overwrite the image.
        Array.Fill(output, (byte)0xFF); // стёртый флеш
        image.CopyTo(output);
        codec.CopyTo(output.AsSpan(SlotOffset));
        return output;
    }
}
