using System.Text;
using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Radio.Dfu;

/// <summary>
/// Прошивка через DFU-загрузчик рации: стандартные запросы USB DFU 1.1 и команды
/// стирания и адреса в духе DfuSe у STM32.
/// </summary>
public sealed class DfuFlasher(IUsbControl usb)
{
    private const byte Out = 0x21, In = 0xA1;
    private const byte Dnload = 1, GetStatus = 3, ClrStatus = 4, Abort = 6;
    private const byte DfuIdle = 2, DnBusy = 4, DfuError = 10;

    /// <summary>DfuSe commands sent as block 0: erase the sector at an address, set the write address.</summary>
    private const byte Erase = 0x41, SetAddress = 0x21;

    /// <summary>Bytes per DNLOAD block; block n (from 2) lands at the set address + (n - 2) * BlockSize.</summary>
    public const int BlockSize = 1024;

    private const int Timeout = 5000;

    /// <summary>Модель, которую называет загрузчик (строка продукта в описании USB), или null.</summary>
    public string? Identify()
    {
        Span<byte> device = stackalloc byte[18];
        // Byte 15 of the device descriptor is the index of the product string.
        if (usb.Control(0x80, 6, 0x0100, 0, device, Timeout) < 18 || device[15] == 0) return null;
        Span<byte> text = stackalloc byte[255];
        int length = Math.Min(usb.Control(0x80, 6, (ushort)(0x0300 | device[15]), 0x0409, text, Timeout), text[0]);
        return length > 2 && Encoding.Unicode.GetString(text[2..length]).Trim() is { Length: > 0 } name ? name : null;
    }

    /// <summary>
    /// Вариант прошивки по тому, что назвал загрузчик: "" для MD-UV380/390 (5 и 10 Вт он не различает),
    /// "MD9600" без платы, другой вариант или null, если модель не узнана.
    /// </summary>
    public static string? VariantOf(string? reported)
    {
        var name = reported?.ToUpperInvariant().Replace("-", "").Replace(" ", "");
        return name switch
        {
            null => null,
            _ when name.Contains("9600") || name.Contains("RT90") => FirmwareVariant.Md9600,
            _ when name.Contains("1701") || name.Contains("RT84") => FirmwareVariant.Dm1701,
            _ when name.Contains("UV380") || name.Contains("UV390") || name.Contains("RT3S") => FirmwareVariant.Uv380,
            _ when name.Contains("MD380") => FirmwareVariant.Md380,
            _ => null,
        };
    }

    /// <summary>
    /// Ключ загрузчика для модели: вариант, каким загрузчик называет рацию этой модели.
    /// Образ он берёт только для своей модели.
    /// </summary>
    public static string KeyFor(string model) =>
        FirmwareVariant.IsMd9600(model) ? FirmwareVariant.Md9600
            : model == FirmwareVariant.Uv390Plus10W ? FirmwareVariant.Uv380 : model;

    /// <summary>Стирает место под образ с адреса приложения, пишет образ блоками и перезапускает рацию.</summary>
    public void Flash(byte[] image, string key, IProgress<double> progress)
    {
        // A bootloader that names another model is not given the image; one that names none is.
        var reported = Identify();
        if (VariantOf(reported) is { } variant && variant != key)
            throw new InvalidDataException($"Загрузчик назвал рацию {reported}: эта прошивка для другой модели");
        var (_, state) = Status();
        if (state == DfuError) Request(ClrStatus, 0, []);
        else if (state != DfuIdle) Request(Abort, 0, []);

        var sectors = Sectors(image.Length).ToList();
        int blocks = (image.Length + BlockSize - 1) / BlockSize, done = 0;
        foreach (var sector in sectors)
        {
            Command(Erase, sector);
            progress.Report(++done / (double)(sectors.Count + blocks));
        }
        Command(SetAddress, FirmwareImage.ApplicationBase);
        for (int block = 0; block < blocks; block++)
        {
            int at = block * BlockSize;
            Request(Dnload, (ushort)(block + 2), image.AsSpan(at, Math.Min(BlockSize, image.Length - at)));
            Wait();
            progress.Report(++done / (double)(sectors.Count + blocks));
        }
        // Leaving: the address back at the application, then an empty download; the radio restarts
        // during the status request, which then fails.
        Command(SetAddress, FirmwareImage.ApplicationBase);
        Request(Dnload, 2, []);
        try { Status(); } catch (IOException) { }
    }

    /// <summary>
    /// The STM32F4 flash sectors the image covers from the application base:
    /// 16 KB up to 0x08010000, one of 64 KB, then 128 KB each.
    /// </summary>
    private static IEnumerable<uint> Sectors(int length)
    {
        uint end = FirmwareImage.ApplicationBase + (uint)length;
        for (uint at = FirmwareImage.ApplicationBase; at < end;
             at = at < 0x08010000 ? at + 0x4000 : at < 0x08020000 ? 0x08020000 : at + 0x20000)
            yield return at;
    }

    private void Command(byte command, uint address)
    {
        Span<byte> data = [command, (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24)];
        Request(Dnload, 0, data);
        Wait();
    }

    private void Request(byte request, ushort value, Span<byte> data)
    {
        if (usb.Control(Out, request, value, 0, data, Timeout) < data.Length)
            throw new IOException("Загрузчик не принял запрос");
    }

    /// <summary>GETSTATUS, after which the device's poll time is waited out.</summary>
    private (byte Status, byte State) Status()
    {
        Span<byte> status = stackalloc byte[6];
        if (usb.Control(In, GetStatus, 0, 0, status, Timeout) < 6)
            throw new IOException("Загрузчик не ответил");
        Thread.Sleep(status[1] | status[2] << 8 | status[3] << 16);
        return (status[0], status[4]);
    }

    /// <summary>Waits while the download is busy; an error state ends the flashing.</summary>
    private void Wait()
    {
        while (true)
        {
            var (status, state) = Status();
            if (status != 0 || state == DfuError)
                throw new IOException($"Загрузчик сообщил об ошибке {status} (состояние {state})");
            if (state != DnBusy) return;
        }
    }
}
