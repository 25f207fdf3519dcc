namespace Calrivik.Cps.Firmware;

/// <summary>
/// Названия ступеней мощности для каждой породы рации, от самой слабой
/// к самой сильной.
/// </summary>
public static class PowerLevels
{
    /// <summary>Ступени MD-UV380/390 на 5 Вт.</summary>
    public static readonly string[] Radio5W = ["50 мВт", "250 мВт", "500 мВт", "750 мВт", "1 Вт", "2 Вт", "3 Вт", "4 Вт", "5 Вт", "+Вт"];

    /// <summary>Ступени MD-UV390 Plus 10 Вт.</summary>
    public static readonly string[] Radio10W = ["50 мВт", "250 мВт", "500 мВт", "750 мВт", "1 Вт", "2 Вт", "3 Вт", "5 Вт", "10 Вт", "+Вт"];

    /// <summary>Ступени MD-9600.</summary>
    public static readonly string[] RadioMd9600 = ["100 мВт", "250 мВт", "500 мВт", "750 мВт", "1 Вт", "5 Вт", "10 Вт", "25 Вт", "40 Вт", "+Вт"];

    /// <summary>Ступени DM-32.</summary>
    public static readonly string[] RadioDm32 = ["L-", "L", "M", "M+", "H", "+Вт"];

    /// <summary>
    /// Only 10 W, MD-9600 and DM-32 have their own tables. Every other variant, including DM1701,
    /// MD380 and unknown ones, gets the 5 W steps. In every table the last entry is "+Вт", and
    /// DM-32 has six steps instead of ten.
    /// </summary>
    public static string[] For(string? version) => FirmwareVariant.Of(version) switch
    {
        FirmwareVariant.Uv390Plus10W => Radio10W,
        var variant when FirmwareVariant.IsMd9600(variant) => RadioMd9600,
        FirmwareVariant.Dm32 => RadioDm32,
        _ => Radio5W
    };
}
