/*
 * Opens the named serial port at 115200 baud with DTR and RTS raised, and reopens it on Linux
 * without them when that first open throws an IOException. Reads collect bytes until the count
 * arrives or the deadline passes, so a caller can get fewer bytes than it asked for.
 */
using System.IO.Ports;

namespace Calrivik.Cps.Radio;

/// <summary>A cps transport over a serial port.</summary>
public sealed class SerialTransport : ITransport, IDisposable
{
    private SerialPort port;

    public SerialTransport(string portName)
    {
        port = new SerialPort(portName, 115200)
        {
            DtrEnable = true,
            RtsEnable = true,
            ReadTimeout = 50,
            WriteTimeout = 2000,
        };
        try
        {
            port.Open();
        }
        catch (IOException) when (OperatingSystem.IsLinux())
        {
            // on Linux the port is opened again without DTR and RTS
            port.Dispose();
            port = new SerialPort(portName, 115200)
            {
                ReadTimeout = 50,
                WriteTimeout = 2000,
            };
            port.Open();
        }
    }


    public string PortName => port.PortName;

    public void Write(ReadOnlySpan<byte> data) => port.BaseStream.Write(data);

    public byte[] Read(int count, TimeSpan timeout)
    {
        var buffer = new byte[count];
        var got = 0;
        var deadline = DateTime.UtcNow + timeout;
        // Each port.Read waits at most the 50 ms ReadTimeout, so the loop checks the deadline
        // again at least that often.
        while (got < count && DateTime.UtcNow < deadline)
        {
            try
            {
                got += port.Read(buffer, got, count - got);
            }
            catch (TimeoutException)
            {
                // no newer byte yet: ask again until the deadline
            }
        }

        // If only 3 of 4 requested bytes arrive before the deadline, a 3-byte copy is returned, so
        // callers must check the length.
        return got == count ? buffer : buffer[..got];
    }

    public void DiscardInput() => port.DiscardInBuffer();

    public void Dispose() => port.Dispose();
}
