namespace Calrivik.Cps.Radio;

/// <summary>Канал связи с радио: последовательный порт или USB-сеанс.</summary>
public interface ITransport : IDisposable
{
    /// <summary>
    /// Writes the whole buffer.
    /// </summary>
    void Write(ReadOnlySpan<byte> data);
    /// <summary>Читает ровно count байт либо бросает исключение по истечении timeout.</summary>
    byte[] Read(int count, TimeSpan timeout);
    /// <summary>Отбрасывает уже принятое, чтобы хвосты прошлой операции не попали в ответ на следующую команду.</summary>
    void DiscardInput();
}
