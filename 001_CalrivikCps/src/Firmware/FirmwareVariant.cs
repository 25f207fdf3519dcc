namespace Calrivik.Cps.Firmware;

/// <summary>
/// Сборки прошивки: порода рации записана суффиксом версии после
/// последнего пробела, без суффикса — MD-UV380/390 на 5 Вт.
/// </summary>
public static class FirmwareVariant
{
    public const string Uv380 = "";
    public const string Uv390Plus10W = "10W";
    public const string Dm1701 = "DM1701";
    public const string Md380 = "MD380";
    public const string Md9600 = "MD9600";
    public const string Md9600V1 = "MD9600V1";
    public const string Md9600V2 = "MD9600V2";
    public const string Md9600V4 = "MD9600V4";
    public const string Md9600V5 = "MD9600V5";
    public const string Dm32 = "DM32";
    public const string SharedTag = "shared";

    /// <summary>
    /// Build stamps are compared ordinally, so this constant and every stamp must keep the same
    /// digit count.
    /// </summary>
    private const string FirstOwnBuild = "20261121";

    /// <summary>
    /// Порода по версии прошивки: суффикс после последнего пробела;
    /// «MD9600» без платы считается V5.
    /// </summary>
    public static string Of(string? version)
    {
        if (version is null) return Uv380;
        // The variant is the word after the last space, for example "1.5.2 MD9600V2" → "MD9600V2".
        // With no space the result is "", which means Uv380.
        var sep = version.LastIndexOf(' ');
        var suffix = sep < 0 ? "" : version[(sep + 1)..];
        // A bare "MD9600" is mapped to V5 so that it matches Name and the level table. Other
        // boards pass through unchanged.
        if (suffix == Md9600) return Md9600V5;
        return suffix;
    }

    /// <summary>Любая плата MD-9600.</summary>
    public static bool IsMd9600(string variant) => variant.StartsWith(Md9600, StringComparison.Ordinal);

    /// <summary>DM-32.</summary>
    public static bool IsDm32(string variant) => variant == Dm32;

    public static bool Is10W(string? version) => Of(version) == Uv390Plus10W;

    /// <summary>Название породы, как на этикетке под аккумулятором.</summary>
    public static string Name(string? version) => Of(version) switch
    {
        Uv390Plus10W => "MD-UV390 Plus 10 Вт",
        Dm1701 => "Baofeng DM-1701",
        Md380 => "TYT MD-380",
        Dm32 => "Baofeng DM-32UV",
        Md9600V1 => "TYT MD-9600, плата V1",
        Md9600V2 => "TYT MD-9600, плата V2-V3",
        Md9600V4 => "TYT MD-9600, плата V4",
        Md9600V5 => "TYT MD-9600, плата V4A или V5",
        Uv380 => "MD-UV380, RT3S и MD-UV390 на 5 Вт",
        var other => other
    };

    /// <summary>Модель без подробностей платы.</summary>
    public static string Model(string? version) => Of(version) switch
    {
        Uv390Plus10W => "MD-UV390 Plus",
        Dm1701 => "DM-1701",
        Md380 => "MD-380",
        Dm32 => "DM-32",
        { } v when IsMd9600(v) => "MD-9600",
        _ => "MD-UV380/390"
    };

    /// <summary>Суффикс имени файла сборки: породу видно без того, чтобы открывать файл.</summary>
    public static string FileSuffix(string? version)
    {
        var variant = Of(version);
        return variant.Length == 0 ? "" : "-" + variant;
    }

    /// <summary>Семейство платы: 0 — UV380 и прочие, 1 — MD-9600, 2 — DM-32.</summary>
    private static int Family(string variant) => IsMd9600(variant) ? 1 : IsDm32(variant) ? 2 : 0;

    /// <summary>У MD-9600 и DM-32 свой ряд сборок.</summary>
    public static bool OwnLine(string variant) => IsMd9600(variant) || IsDm32(variant);

    /// <summary>Ряд рации: «md9600», «dm32» или пусто для общего ряда.</summary>
    public static string Line(string variant) =>
        IsMd9600(variant) ? "md9600" : IsDm32(variant) ? "dm32" : "";

    /// <summary>
    /// Помечает версию своего ряда меткой общей полосы, если сборка старше
    /// <see cref="FirstOwnBuild"/> и метки ещё нет.
    /// </summary>
    public static string Tagged(string version, string built)
    {
        var variant = Of(version);
        var sep = version.LastIndexOf(' ');
        // The tag goes before the last word, for example "0.9.2 MD9600V4" → "0.9.2 shared
        // MD9600V4". Without a space there is no suffix, so the version is left as it is.
        return OwnLine(variant) && sep >= 0 && !IsShared(version)
               && string.CompareOrdinal(built, FirstOwnBuild) < 0
            ? version[..sep] + " " + SharedTag + version[sep..]
            : version;
    }

    /// <summary>Есть ли в версии метка общей полосы.</summary>
    public static bool IsShared(string? version) =>
        version is not null && version.Split(' ').Contains(SharedTag);

    /// <summary>Версия для показа, без метки общей полосы.</summary>
    public static string Shown(string version) => version.Replace(" " + SharedTag, "");

    /// <summary>
    /// Уровень сборки для сравнения: у своего ряда без метки — порог из
    /// таблицы, иначе номер версии как есть.
    /// </summary>
    public static Version? Level(string? version)
    {
        if (FirmwareFeed.Number(version) is not { } number) return null;
        var variant = Of(version);
        // Common-line builds and shared-tagged own-line builds compare by their own number.
        if (!OwnLine(variant) || IsShared(version)) return number;
        var line = Line(variant);
        Version? gate = null;
        // Every row is scanned, and the last row of the line whose min ≤ number wins. Rows of one
        // line must therefore stay in ascending min order. For example, md9600 0.9.3 → 1.5.2.
        foreach (var (rowLine, min, low) in Levels)
            if (rowLine == line && number >= min) gate = low;
        // A number below every min of its line falls back to the line's smallest level, for
        // example md9600 0.6.0 → 1.3.0.
        return gate ?? Levels.Where(r => r.line == line).Min(r => r.low);
    }

    private static readonly (string line, Version min, Version low)[] Levels =
    [
        ("md9600", new(0, 7, 0), new(1, 3, 0)),
        ("md9600", new(0, 8, 0), new(1, 4, 0)),
        ("md9600", new(0, 9, 0), new(1, 5, 0)),
        ("md9600", new(0, 9, 1), new(1, 5, 1)),
        ("md9600", new(0, 9, 2), new(1, 5, 2)),
        ("md9600", new(0, 9, 3), new(1, 5, 2)),
        ("md9600", new(0, 9, 4), new(1, 5, 3)),
        ("md9600", new(0, 10, 0), new(1, 5, 4)),
        ("md9600", new(0, 10, 1), new(1, 5, 5)),
        ("md9600", new(0, 10, 2), new(1, 5, 6)),
        ("dm32", new(0, 1, 0), new(1, 5, 5)),
        ("dm32", new(0, 1, 1), new(1, 5, 6)),
        ("md9600", new(0, 11, 0), new(1, 6, 0)),
        ("dm32", new(0, 2, 0), new(1, 6, 0)),
        ("md9600", new(0, 11, 1), new(1, 6, 1)),
        ("md9600", new(0, 12, 0), new(1, 7, 0)),
        ("dm32", new(0, 3, 0), new(1, 7, 0)),
        ("md9600", new(0, 12, 1), new(1, 7, 1)),
        ("dm32", new(0, 3, 1), new(1, 7, 1)),
    ];

    /// <summary>Сравнение сборок одного ряда: у своего ряда сборка с меткой общей полосы считается старше.</summary>
    public static int Compare(string variant, Version a, Version b, bool aShared = false, bool bShared = false) =>
        OwnLine(variant) && aShared != bShared ? aShared ? -1 : 1 : a.CompareTo(b);

    /// <summary>Образ собран для другого семейства плат.</summary>
    public static bool OtherFamily(string variant, string? imageVersion) =>
        imageVersion is not null && Family(variant) != Family(Of(imageVersion));

    /// <summary>Предупреждение, если образ собран для другой породы, чем стоит в рации; иначе null.</summary>
    public static string? Mismatch(string? radioVersion, string? imageVersion)
    {
        // Matching variants, or an unknown version on either side, give no warning.
        if (radioVersion is null || imageVersion is null || Of(radioVersion) == Of(imageVersion)) return null;
        const string StickerHint = ". Модель видно на наклейке под аккумулятором. "
            + "Не та сборка путает кнопки, оставляет экран тёмным или неправильно управляет передатчиком.";
        // Two different MD-9600 boards get a milder message without the sticker hint.
        return IsMd9600(Of(radioVersion)) && IsMd9600(Of(imageVersion))
            ? $"В рации сборка для {Name(radioVersion)}, а файл для {Name(imageVersion)}. "
              + "Прошивка для чужой платы рацию не испортит, но на ней рация не будет ни принимать, ни передавать."
            : $"В рации сборка для {Name(radioVersion)}, а файл для {Name(imageVersion)}{StickerHint}";
    }
}
