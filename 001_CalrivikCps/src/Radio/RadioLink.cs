using System.Buffers.Binary;
using System.Text;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Contacts;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Radio;

/// <summary>
/// Связь с Волной по кабелю. Команда — кадр: код, длина данных (2 байта, младший первым), данные
/// и сумма всех байт кадра по модулю 256. Ответ — код команды с поднятым старшим битом, состояние
/// (0 — выполнено, 1 — прошивка не знает команды, 2 — отказ), длина, данные и сумма.
/// Неверный ответ или отказ — IOException, молчание — TimeoutException.
/// </summary>
public sealed class RadioLink : IDisposable
{
    private const byte Hello = 0x01, Info = 0x02, CpsScreen = 0x03, CloseScreen = 0x04, SaveSettings = 0x05,
        Begin = 0x06, Restart = 0x07, Read = 0x10, Write = 0x11, Settings = 0x20, Setting = 0x21,
        CalOpen = 0x30, CalRead = 0x31, CalSelect = 0x32, OscSelect = 0x33, OscSet = 0x34, CalPower = 0x35,
        Hold = 0x36, CalSave = 0x37, CalClose = 0x38, UpdateCheck = 0x40, UpdateStart = 0x41,
        UpdateData = 0x42, UpdateFinish = 0x43, Wipe = 0x50, Clock = 0x51;

    /// <summary>Столько байт флеша уходит за одну команду.</summary>
    private const int Chunk = 4096;

    private readonly ITransport transport;

    private RadioLink(ITransport transport) => this.transport = transport;

    /// <summary>Порт от <see cref="PortFinder.Find"/>.</summary>
    public static RadioLink Open() =>
        Open(PortFinder.Find() ?? throw new IOException("Рация не найдена: нет её порта"));

    /// <summary>Открывает порт и проверяет, что на нём отвечает Волна.</summary>
    public static RadioLink Open(string port)
    {
        var link = new RadioLink(new SerialTransport(port));
        try
        {
            link.Call(Hello, 0);
            return link;
        }
        catch
        {
            link.Dispose();
            throw;
        }
    }

    public RadioInfo ReadInfo()
    {
        var a = Call(Info, -1);
        // Two words, then commit, build date and version as text split by zero bytes; other
        // firmware leaves the version empty.
        var text = Encoding.UTF8.GetString(a.AsSpan(Math.Min(8, a.Length))).Split('\0');
        if (text.Length != 3) throw new IOException("Рация прислала непонятные сведения о себе");
        return new RadioInfo(U32(a, 0), text[0], text[1], U32(a, 4), text[2].Length == 0 ? null : text[2]);
    }

    public void ShowCpsScreen() => Call(CpsScreen, 0);
    public void CloseCpsScreen() => Call(CloseScreen, 0);
    public void SaveRadioSettings() => Call(SaveSettings, 0);
    public void BeginWriting() => Call(Begin, 0);
    public void ReloadAndRestart() => Call(Restart, 0);
    public void FactoryWipe() => Call(Wipe, 0, seconds: 30);
    public void SetClock(DateTimeOffset utc) => Call(Clock, 0, Words((uint)utc.ToUnixTimeSeconds()));

    /// <summary>Флеш по физическому адресу.</summary>
    public byte[] ReadFlash(uint address, int length, IProgress<double>? progress = null)
    {
        var result = new byte[length];
        for (int done = 0; done < length;)
        {
            int n = Math.Min(Chunk, length - done);
            Call(Read, n, Words(address + (uint)done, (uint)n)).CopyTo(result, done);
            done += n;
            progress?.Report((double)done / length);
        }
        return result;
    }

    /// <summary>Стирает и пишет один сектор флеша.</summary>
    public void WriteSector(uint address, ReadOnlySpan<byte> sector) =>
        Call(Write, 0, [.. Words(address), .. sector], seconds: 5);

    /// <summary>Справочник целыми секторами: сколько их, говорит его заголовок.</summary>
    public byte[] ReadBook() =>
        ReadArea(Image.BookArea, head => ContactBook.LengthFor(Math.Max(0, ContactBook.CountIn(head))));

    /// <summary>Логотипы: вся область, если в ней заголовок «VLOG», иначе один первый сектор.</summary>
    public byte[] ReadLogos() =>
        ReadArea(Image.LogoArea, head => head.StartsWith("VLOG"u8) ? NetworkLogos.Length : Flash4K.SectorSize);

    private byte[] ReadArea(Image.Area area, Func<byte[], int> length)
    {
        var head = ReadFlash(area.Address, Flash4K.SectorSize);
        var n = length(head);
        return n == head.Length ? head : [.. head, .. ReadFlash(area.Address + (uint)head.Length, n - head.Length)];
    }

    /// <summary>Реестр настроек прошивки; IOException, если его в прошивке нет.</summary>
    public List<RegistryEntry> ReadSettings()
    {
        var a = Call(Settings, -1);
        if (a.Length % 8 != 0) throw new IOException("Рация прислала неполный список настроек");
        List<RegistryEntry> list = [];
        for (int i = 0; i < a.Length; i += 8)
            list.Add(new RegistryEntry(BinaryPrimitives.ReadUInt16LittleEndian(a.AsSpan(i)), I16(a, i + 2),
                I16(a, i + 4), I16(a, i + 6)));
        return list;
    }

    /// <summary>1 — принято, 2 — рация поправила значение до своего диапазона.</summary>
    public int SetSetting(ushort id, short value) =>
        Call(Setting, 1, [(byte)id, (byte)(id >> 8), (byte)value, (byte)(value >> 8)])[0];

    public void OpenCalibration() => Call(CalOpen, 0);
    public CalibrationState ReadCalibration() => CalibrationState.Parse(Call(CalRead, 64));
    public bool SelectCalibration(int frequency, int level) => Ok(CalSelect, (byte)frequency, (byte)level);
    public bool SelectOscillator(int band) => Ok(OscSelect, (byte)band);
    public bool SetOscillator(int band, sbyte value) => Ok(OscSet, (byte)band, (byte)value);
    public bool SetCalibrationPower(int frequency, int level, byte value) =>
        Ok(CalPower, (byte)frequency, (byte)level, value);
    /// <summary>Держит кнопки рации: 1 — передача; держание надо обновлять каждую секунду, 0 — отпустить.</summary>
    public void HoldButtons(int mask) => Call(Hold, 0, Words((uint)mask));
    public bool SaveCalibration() => Ok(CalSave);
    public void CloseCalibration() => Call(CalClose, 0);

    /// <summary>Прошивка, которая не знает обновления из CPS, отвечает «не знаю команды».</summary>
    public bool SupportsSelfUpdate() => Send(UpdateCheck, [], 2) is not null;

    /// <summary>Передаёт образ; рация сверяет его CRC-32 и прошивает себя после перезапуска.</summary>
    public void UpdateFirmware(byte[] image, IProgress<double> progress)
    {
        Call(UpdateStart, 0, Words((uint)image.Length, Crc32.Compute(image)));
        for (int at = 0; at < image.Length; at += Chunk)
        {
            Call(UpdateData, 0, [.. Words((uint)at), .. image.AsSpan(at, Math.Min(Chunk, image.Length - at))]);
            progress.Report((double)Math.Min(image.Length, at + Chunk) / image.Length);
        }
        Call(UpdateFinish, 0, seconds: 10);
    }

    public void Dispose() => transport.Dispose();

    private bool Ok(byte command, params byte[] data) => Call(command, 1, data)[0] != 0;

    /// <summary>Команда с проверенным ответом; length — сколько данных ждать, -1 — сколько пришлёт.</summary>
    private byte[] Call(byte command, int length, ReadOnlySpan<byte> data = default, int seconds = 2)
    {
        var answer = Send(command, data, seconds)
            ?? throw new IOException($"Прошивка рации не знает команды 0x{command:X2}");
        if (length >= 0 && answer.Length != length)
            throw new IOException($"На команду 0x{command:X2} рация ответила {answer.Length} байт вместо {length}");
        return answer;
    }

    /// <summary>null, когда прошивка не знает команды.</summary>
    private byte[]? Send(byte command, ReadOnlySpan<byte> data, int seconds)
    {
        transport.DiscardInput();
        byte[] frame = [command, (byte)data.Length, (byte)(data.Length >> 8), .. data, 0];
        frame[^1] = Sum(frame.AsSpan(0, frame.Length - 1));
        transport.Write(frame);

        var timeout = TimeSpan.FromSeconds(seconds);
        var head = Receive(4, timeout);
        var rest = Receive(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2)) + 1, timeout);
        if ((byte)(Sum(head) + Sum(rest.AsSpan(0, rest.Length - 1))) != rest[^1])
            throw new IOException("Ответ рации пришёл с ошибкой в сумме");
        if (head[0] != (command | 0x80))
            throw new IOException($"Рация ответила не на ту команду: 0x{head[0]:X2} на 0x{command:X2}");
        return head[1] switch
        {
            0 => rest[..^1],
            1 => null,
            _ => throw new IOException($"Рация отказала в команде 0x{command:X2}"),
        };
    }

    private byte[] Receive(int count, TimeSpan timeout)
    {
        var got = transport.Read(count, timeout);
        // SerialTransport returns fewer bytes when the time is up.
        return got.Length == count ? got : throw new TimeoutException("Рация не ответила");
    }

    private static byte Sum(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (var b in bytes) sum += b;
        return sum;
    }

    private static byte[] Words(params uint[] words)
    {
        var bytes = new byte[words.Length * 4];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), words[i]);
        return bytes;
    }

    private static uint U32(byte[] a, int at) => BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(at));
    private static short I16(byte[] a, int at) => BinaryPrimitives.ReadInt16LittleEndian(a.AsSpan(at));
}
