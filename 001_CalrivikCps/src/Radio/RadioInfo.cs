using Calrivik.Cps.Firmware;

namespace Calrivik.Cps.Radio;

/// <summary>What the radio reports about itself and its firmware.</summary>
public sealed record RadioInfo(
    uint RadioType,
    string Commit,
    string Built,
    uint FlashId,
    string? Version = null)
{
    /// <summary>
    /// The name shown for the firmware: its version, or the commit of a build
    /// that has no version.
    /// </summary>
    public string Title => Version is null ? $"сборка {Commit}" : $"Волна {FirmwareVariant.Shown(Version)}";
}
