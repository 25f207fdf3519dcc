// Заменитель рации (stand-in): сама рация — прибор, здесь её нет. Программа отвечает по протоколу
// RadioLink на stdin/stdout, а socat соединяет её с псевдотерминалом. Флеш на 16 МиБ лежит в файле,
// названном в командной строке, так что следующий запуск видит записанное раньше. С --dm32 она
// отвечает как последовательный загрузчик DM-32 (Dm32Loader) и пишет образ в тот же файл с нуля.
using System.Buffers.Binary;
using Calrivik.Cps.Firmware;

const int Size = 16 << 20, Sector = 4096;
// Where the stand-in keeps its own state in the flash: settings, calibration and a firmware update.
const int SettingsAt = 0xEF0000, CalibrationAt = 0xEF1000, UpdateAt = 0x200000, UpdateMax = 0xF4000;
// The installed firmware's version, in the calibration sector, which a wipe keeps; erased means 1.2.0.
const int VersionAt = CalibrationAt + 0x100;

var dm32 = args.Contains("--dm32");
using var flash = new FileStream(args.First(a => a != "--dm32"), FileMode.OpenOrCreate,
    FileAccess.ReadWrite, FileShare.ReadWrite);
if (flash.Length == 0)
{
    var erased = new byte[Size];
    Array.Fill(erased, (byte)0xFF);
    // factory calibration: oscillators at zero, the four levels rising on every frequency
    erased[CalibrationAt] = erased[CalibrationAt + 1] = 0;
    for (int i = 0; i < 56; i++) erased[CalibrationAt + 2 + i] = (byte)(60 + i % 4 * 55);
    flash.Write(erased);
    flash.Flush();
}
var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();

try
{
    if (dm32) Bootloader(); else Radio();
}
catch (EndOfStreamException)
{
    // socat closed the line
}

byte[] In(int n) { var b = new byte[n]; input.ReadExactly(b); return b; }
void Out(params byte[] b) { output.Write(b); output.Flush(); }
byte[] Get(int at, int n) { var b = new byte[n]; flash.Position = at; flash.ReadExactly(b); return b; }
void Put(int at, ReadOnlySpan<byte> b) { flash.Position = at; flash.Write(b); flash.Flush(); }
void Erase(int at, int n) => Put(at, Enumerable.Repeat((byte)0xFF, n).ToArray());
// The version as the program reads it from an image; an image it does not take has none.
static string? Installed(byte[] image)
{
    try { return FirmwareImage.FromBytes(image).Version; }
    catch (InvalidDataException) { return null; }
}
static byte Sum(ReadOnlySpan<byte> b) { byte s = 0; foreach (var x in b) s += x; return s; }

// «U» — отозваться, «E» — стереть под образ, «W» — блок в стёртое, «R» — конец; ответ ACK или NAK.
void Bootloader()
{
    int erased = 0;
    while (true)
    {
        var ok = In(1)[0] switch
        {
            (byte)'U' or (byte)'R' => true,
            (byte)'E' => EraseFor(BinaryPrimitives.ReadInt32LittleEndian(In(4))),
            (byte)'W' => WriteBlock(),
            _ => false,
        };
        Out(ok ? (byte)0x06 : (byte)0x15);
    }

    bool EraseFor(int length)
    {
        if (length is < 0 or > Size) return false;
        erased = (length + Sector - 1) / Sector * Sector;
        Erase(0, erased);
        return true;
    }

    bool WriteBlock()
    {
        int at = BinaryPrimitives.ReadInt32LittleEndian(In(4));
        var n = BinaryPrimitives.ReadUInt16LittleEndian(In(2));
        var block = In(n);
        if (In(1)[0] != Sum(block) || at < 0 || at + n > erased) return false;
        Put(at, block);
        return true;
    }
}

void Radio()
{
    // the settings registry: id, range and the value of a wiped radio
    (ushort Id, short Min, short Max, short Wiped)[] registry = [(1, 0, 1, 0), (37, 0, 5, 1), (40, 0, 9, 8), (44, 0, 21, 5)];
    var values = new short[registry.Length];
    byte[] cal = [];
    bool writing = false;
    var holdUntil = DateTime.MinValue;
    var clock = TimeSpan.Zero; // how far the radio's clock is from this computer's
    int updateLength = 0;
    uint updateCrc = 0;
    Restart();
    while (true)
    {
        var head = In(3);
        var data = In(head[1] | head[2] << 8);
        (byte Status, byte[] Data) answer = (2, []);
        try
        {
            if (In(1)[0] == (byte)(Sum(head) + Sum(data))) answer = Handle(head[0], data);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
        {
            // too few bytes for the command: refused
        }
        byte[] frame = [(byte)(head[0] | 0x80), answer.Status, (byte)answer.Data.Length,
            (byte)(answer.Data.Length >> 8), .. answer.Data, 0];
        frame[^1] = Sum(frame.AsSpan(0, frame.Length - 1));
        Out(frame);
    }

    // Settings and calibration are taken from the flash, as the radio does when it starts.
    void Restart()
    {
        var stored = Get(SettingsAt, values.Length * 2);
        for (int i = 0; i < values.Length; i++)
        {
            var v = BinaryPrimitives.ReadInt16LittleEndian(stored.AsSpan(i * 2));
            values[i] = v == -1 ? registry[i].Wiped : v;
        }
        writing = false;
        DropCalibration();
    }

    // The calibration as saved, with the menu closed and no buttons held.
    void DropCalibration()
    {
        cal = [.. Get(CalibrationAt, 58), 0, 0, 0, 0, 0, 0];
        holdUntil = DateTime.MinValue;
    }

    void SaveSettings()
    {
        var bytes = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), values[i]);
        Put(SettingsAt, bytes);
    }

    (byte, byte[]) Handle(byte command, byte[] d)
    {
        uint W(int at) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at));
        (byte, byte[]) Done(bool ok = true) => ok ? ((byte)0, []) : ((byte)2, []);
        (byte, byte[]) Flag(bool ok) => (0, [(byte)(ok ? 1 : 0)]);
        var menu = cal[62] != 0;
        switch (command)
        {
            case 0x01 or 0x03 or 0x04 or 0x40: // hello, CPS screen on and off, update check
                return Done();
            case 0x02:
                var info = new byte[8];
                BinaryPrimitives.WriteUInt32LittleEndian(info, 1);
                BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(4), 0xEF4018); // 16 MiB flash
                var version = Get(VersionAt, 32);
                var end = version.AsSpan().IndexOfAny((byte)0, (byte)0xFF);
                return (0, [.. info, .. "5a1c0de\0202601150930\0"u8, .. end > 0 ? version[..end] : "1.2.0"u8.ToArray()]);
            case 0x05:
                SaveSettings();
                return Done();
            case 0x06:
                writing = true;
                return Done();
            case 0x07:
                SaveSettings();
                Restart();
                return Done();
            case 0x10:
                return W(4) <= Sector && W(0) + W(4) <= Size ? ((byte)0, Get((int)W(0), (int)W(4))) : Done(false);
            case 0x11:
                if (!writing || d.Length != 4 + Sector || W(0) % Sector != 0 || W(0) >= Size) return Done(false);
                Put((int)W(0), d.AsSpan(4));
                return Done();
            case 0x20:
                var list = new byte[registry.Length * 8];
                for (int i = 0; i < registry.Length; i++)
                {
                    var e = list.AsSpan(i * 8);
                    BinaryPrimitives.WriteUInt16LittleEndian(e, registry[i].Id);
                    BinaryPrimitives.WriteInt16LittleEndian(e[2..], registry[i].Min);
                    BinaryPrimitives.WriteInt16LittleEndian(e[4..], registry[i].Max);
                    BinaryPrimitives.WriteInt16LittleEndian(e[6..], values[i]);
                }
                return (0, list);
            case 0x21:
                int at = Array.FindIndex(registry, r => r.Id == BinaryPrimitives.ReadUInt16LittleEndian(d));
                if (at < 0) return Done(false);
                var asked = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(2));
                values[at] = Math.Clamp(asked, registry[at].Min, registry[at].Max);
                return (0, [(byte)(values[at] == asked ? 1 : 2)]);
            case 0x30:
                cal[62] = 1;
                return Done();
            case 0x31:
                cal[61] = (byte)(menu && DateTime.UtcNow < holdUntil ? 1 : 0);
                return (0, cal);
            case 0x32:
                if (!menu || d[0] >= 14 || d[1] >= 4) return Flag(false);
                (cal[58], cal[59]) = (d[0], d[1]);
                return Flag(true);
            case 0x33:
                return Flag(menu && d[0] < 2);
            case 0x34:
                if (!menu || d[0] >= 2) return Flag(false);
                cal[d[0]] = d[1];
                return Flag(true);
            case 0x35:
                if (!menu || d[0] >= 14 || d[1] >= 4) return Flag(false);
                cal[2 + d[0] * 4 + d[1]] = d[2];
                return Flag(true);
            case 0x36: // the hold lasts two seconds unless renewed
                holdUntil = (W(0) & 1) != 0 ? DateTime.UtcNow.AddSeconds(2) : DateTime.MinValue;
                return Done();
            case 0x37:
                if (menu) Put(CalibrationAt, cal.AsSpan(0, 58));
                return Flag(menu);
            case 0x38: // unsaved calibration is dropped
                DropCalibration();
                return Done();
            case 0x41:
                if (W(0) > UpdateMax) return Done(false);
                (updateLength, updateCrc) = ((int)W(0), W(4));
                Erase(UpdateAt, updateLength);
                return Done();
            case 0x42:
                if (W(0) + d.Length - 4 > updateLength) return Done(false);
                Put(UpdateAt + (int)W(0), d.AsSpan(4));
                return Done();
            case 0x43: // the image is checked and installed: Info names its version from now on
                var image = Get(UpdateAt, updateLength);
                if (updateLength == 0 || Crc32.Compute(image) != updateCrc) return Done(false);
                if (Installed(image) is { } v) Put(VersionAt, [.. System.Text.Encoding.ASCII.GetBytes(v), 0]);
                return Done();
            case 0x50: // everything but the calibration
                Erase(0, CalibrationAt);
                Erase(CalibrationAt + Sector, Size - CalibrationAt - Sector);
                Restart();
                return Done();
            case 0x51:
                clock = DateTimeOffset.FromUnixTimeSeconds(W(0)) - DateTimeOffset.UtcNow;
                return Done();
            default:
                return (1, []);
        }
    }
}
