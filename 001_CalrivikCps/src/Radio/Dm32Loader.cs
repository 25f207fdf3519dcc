using System.Buffers.Binary;

namespace Calrivik.Cps.Radio;

/// <summary>
/// Последовательный загрузчик DM-32 на кабеле программирования. Загрузчик отзывается байтом ACK
/// на «U»; «E» с длиной образа (4 байта, младший первым) стирает флеш, «W» с адресом, длиной
/// блока (2 байта), блоком и суммой его байт пишет блок, «R» завершает прошивку и перезапускает
/// рацию. На каждую команду ответ — ACK, иначе блок не принят.
/// </summary>
public sealed class Dm32Loader : IDisposable
{
    private const byte Ack = 0x06;
    private const int Block = 1024;

    private readonly SerialTransport port;

    /// <summary>UnauthorizedAccessException, пока порт занят.</summary>
    public Dm32Loader(string portName) => port = new SerialTransport(portName);

    /// <summary>Зовёт загрузчик, пока он не отзовётся или не выйдет время.</summary>
    public bool WaitForBootloader(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            port.DiscardInput();
            port.Write("U"u8);
            if (port.Read(1, TimeSpan.FromMilliseconds(250)) is not [Ack]) continue;
            // Calls sent while the loader was starting are answered too: their ACKs are let go
            // before the first command.
            while (port.Read(1, TimeSpan.FromMilliseconds(100)).Length > 0) { }
            return true;
        }
        return false;
    }

    public void Flash(byte[] image, IProgress<double> progress)
    {
        var word = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(word, image.Length);
        // Erasing takes about 15 seconds.
        Command([(byte)'E', .. word], TimeSpan.FromSeconds(60));
        for (int at = 0; at < image.Length; at += Block)
        {
            var block = image.AsSpan(at, Math.Min(Block, image.Length - at));
            byte sum = 0;
            foreach (var b in block) sum += b;
            BinaryPrimitives.WriteInt32LittleEndian(word, at);
            Command([(byte)'W', .. word, (byte)block.Length, (byte)(block.Length >> 8), .. block, sum],
                TimeSpan.FromSeconds(5));
            progress.Report((double)(at + block.Length) / image.Length);
        }
        Command([(byte)'R'], TimeSpan.FromSeconds(5));
    }

    private void Command(byte[] frame, TimeSpan timeout)
    {
        port.DiscardInput();
        port.Write(frame);
        var answer = port.Read(1, timeout);
        if (answer.Length == 0) throw new TimeoutException("Загрузчик DM-32 не ответил");
        if (answer[0] != Ack) throw new IOException($"Загрузчик DM-32 не принял команду «{(char)frame[0]}»");
    }

    public void Dispose() => port.Dispose();
}
