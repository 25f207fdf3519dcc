namespace Calrivik.Cps.Radio;

/// <summary>
/// Firmware options: dual watch and the backlight during reception.
/// </summary>
public sealed record CalrivikOptions(bool DualWatch, bool LightDuringRx);
