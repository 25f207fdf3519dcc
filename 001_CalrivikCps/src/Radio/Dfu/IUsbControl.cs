/*
 * Reasons a DFU device fails to open, and an interface for raw USB control transfers.
 */
namespace Calrivik.Cps.Radio.Dfu;

public enum DfuOpenProblem { NoLibrary, NotFound, WrongDriver, Busy }

/// <summary>Управляющие запросы к устройству.</summary>
public interface IUsbControl : IDisposable
{
    int Control(byte requestType, byte request, ushort value, ushort index, Span<byte> data, int timeoutMs);
}
