namespace Calrivik.Cps.Firmware;

/// <summary>
/// DMR-кодек семейства MD-UV380: лежит в программе как ресурс и вписывается
/// в образ без кодека (<see cref="FirmwareImage.WithCodec"/>).
/// </summary>
public static class CodecDonor
{
    /// <summary>Кодек из программы; размер и содержимое сверяет <see cref="FirmwareImage.WithCodec"/>.</summary>
    public static byte[] Bundled()
    {
        using var stream = typeof(CodecDonor).Assembly
            .GetManifestResourceStream("uv380-codec.bin")
            ?? throw new InvalidDataException("В программе нет кодека DMR для MD-UV380");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
