namespace Calrivik.Cps.Codeplug;

/// <summary>
/// Общие настройки рации: позывной и номер DMR.
/// </summary>
public sealed class GeneralSettings
{
    /// <summary>Позывной станции.</summary>
    public string Callsign { get; set; } = "";

    /// <summary>Собственный номер DMR ID.</summary>
    public uint DmrId { get; set; }
}
