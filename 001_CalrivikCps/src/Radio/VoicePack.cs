using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Radio;

/// <summary>
/// The firmware's voice pack: the Russian pack carried in the program, shaped for
/// the firmware it goes to, and writing it to the radio's flash.
/// </summary>
public static class VoicePack
{
    /// <summary>Where the pack lives in the flash.</summary>
    public const uint Address = 0xAF400;

    /// <summary>The setting that holds the voice prompt level.</summary>
    public const ushort PromptsSetting = 0x25;

    /// <summary>The voice prompt level set once the pack is written.</summary>
    public const short VoiceLevel1 = 3;

    /// <summary>Entries in the table of contents of the old pack.</summary>
    private const int OldTocSize = 400;

    /// <summary>Entries in the table of contents of the pack with the letter clips.</summary>
    private const int LettersTocSize = 440;

    /// <summary>The table entry of the first letter clip.</summary>
    private const int FirstLetter = 389;

    /// <summary>
    /// The Russian pack carried in the program.
    ///
    /// Firmware known to be older than <see cref="LettersFirmware"/> gets it
    /// without the letter clips; any other firmware, unknown included, gets the
    /// whole pack.
    /// </summary>
    public static byte[] Russian(string? firmware = null)
    {
        var pack = Carried();
        var fw = Parse(firmware);
        // A version that cannot be parsed gives null, and then the whole pack is sent.
        return fw is not null && fw < LettersFirmware ? WithoutLetters(pack) : pack;
    }

    /// <summary>The same pack in the old form, without the letter clips.</summary>
    public static byte[] WithoutLetters(byte[] pack)
    {
        // The word at offset 4 tells the forms apart: 0x101 for the pack with letters, 0x100 for
        // the old form. Any other pack is passed through unchanged.
        if (BitConverter.ToUInt32(pack, 4) != 0x101) // not a pack with letters
        {
            return pack;
        }

        const int tocStart = 8;
        // The header is 8 bytes and each table entry is 4 bytes, so the data starts at 8 + 440*4 =
        // 1768 in the letters pack and at 8 + 400*4 = 1608 in the old one.
        var dataStart = tocStart + LettersTocSize * 4;
        var oldDataStart = tocStart + OldTocSize * 4;

        // The table entry at FirstLetter is read as the data size, so only the data before the
        // first letter clip is copied.
        var dataSize = (int)BitConverter.ToUInt32(pack, tocStart + FirstLetter * 4);
        var oldPack = new byte[oldDataStart + dataSize];
        BitConverter.GetBytes(0x5066u).CopyTo(oldPack, 0);
        BitConverter.GetBytes(0x100u).CopyTo(oldPack, 4);
        // Entries 0 through FirstLetter (390 entries) are copied; the rest of the 400-entry table
        // stays zero.
        Array.Copy(pack, tocStart, oldPack, tocStart, (FirstLetter + 1) * 4);
        Array.Copy(pack, dataStart, oldPack, oldDataStart, dataSize);
        return oldPack;
    }

    private static Version? Parse(string? version) => FirmwareVariant.Level(version);

    private static byte[] Carried()
    {
        using var stream = typeof(VoicePack).Assembly.GetManifestResourceStream("voice-ru.bin")
            ?? throw new InvalidOperationException("В программе нет пакета озвучки");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>True when the firmware takes a voice pack at all.</summary>
    public static bool FirmwareReads(string? version)
    {
        var v = Parse(version);
        return v is not null && v >= FirstFirmware;
    }

    /// <summary>
    /// Writes the pack.
    ///
    /// The sectors the pack falls in are read, the pack is laid over them and they
    /// are written back whole; then the voice prompts are turned on and the radio
    /// is restarted.
    /// </summary>
    public static void Write(RadioLink link, byte[] pack, IProgress<double>? progress = null)
    {
        if (pack.Length < 8 || BitConverter.ToUInt32(pack, 0) != 0x5066)
        {
            throw new ArgumentException("Это не пакет озвучки");
        }

        var erase = 0xAF000u; // the start of the sector the pack begins in
        // Rounds up to whole 4 KiB sectors from 0xAF000. The pack starts 0x400 into that sector,
        // so a 10000-byte pack needs 0x400 + 10000 = 11024 bytes, which is 3 sectors, 12288 bytes.
        var size = (int)((Address + pack.Length - erase + Flash4K.SectorSize - 1) / Flash4K.SectorSize * Flash4K.SectorSize);
        // Sectors are written whole, so the bytes before and after the pack are read first and
        // written back as they were.
        var whole = link.ReadFlash(
            erase,
            size,
            progress is null ? null : new Progress<double>(p => progress.Report(p * 0.3)));
        pack.CopyTo(whole, (int)(Address - erase));

        link.BeginWriting();
        for (long at = 0; at < size; at += Flash4K.SectorSize)
        {
            link.WriteSector(erase + (uint)at, whole.AsSpan((int)at, Flash4K.SectorSize));
            // Reading takes 0–30% of the progress and writing 30–95%; the rest is the setting and
            // the restart.
            progress?.Report(0.3 + 0.65 * (at + Flash4K.SectorSize) / size);
        }

        // turn the voice prompts on, so the pack is heard
        link.SetSetting(PromptsSetting, VoiceLevel1);
        progress?.Report(1);
        // The restart comes last, after the prompt setting has been written.
        link.ReloadAndRestart();
    }

    /// <summary>
    /// The first firmware that takes a voice pack.
    /// </summary>
    public static readonly Version FirstFirmware = new(1, 0, 0);

    /// <summary>
    /// The first firmware that takes the pack with the letter clips.
    /// </summary>
    public static readonly Version LettersFirmware = new(1, 2, 0);
}
