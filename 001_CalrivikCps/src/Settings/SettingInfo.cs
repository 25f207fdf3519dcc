using System.Globalization;

namespace Calrivik.Cps.Settings;

/// <summary>
/// Описание параметра: группа, подпись, единица, варианты выбора и перевод
/// сырого значения в показанное и обратно.
/// </summary>
public sealed record SettingInfo(
    ushort Id,
    string Group,
    string Label,
    SettingKind Kind,
    string Unit = "",
    string[]? Choices = null,
    double Scale = 1,          // показанное = raw * Scale + Offset
    string Hint = "",
    double Offset = 0)
{
    /// <summary>Показываемое значение по сырому: единицы, проценты, дБ, с, минуты и так далее.</summary>
    public double Show(int raw) { return raw * Scale + Offset; }

    /// <summary>Сырое по показанному, округлённое. Проверку диапазона делает ввод.</summary>
    public int Raw(double shown) { return (int)Math.Round((shown - Offset) / Scale); }

    /// <summary>Показанное значение текстом, без единицы.</summary>
    public string Format(int raw)
    {
        double v = Show(raw);
        // Whole-number Scale and Offset give whole results, so no decimals are shown; a step like
        // 0.1 or 0.5 shows up to two decimals. The format follows the current culture, so the
        // decimal separator may be a comma.
        return v.ToString(Scale % 1 == 0 && Offset % 1 == 0 ? "0" : "0.0#",
                          CultureInfo.CurrentCulture);
    }
}

/// <summary>
/// Параметр с границами, которые отдала прошивка, и исходным значением.
/// </summary>
public sealed class SettingValue
{
    /// <summary>
    /// The value the radio reported becomes both the current value and the baseline. Changed stays
    /// false until Value is set to something different.
    /// </summary>
    public SettingValue(SettingInfo info, short min, short max, short value)
    {
        Info = info;
        Min = min;
        Max = max;
        Value = value;
        Original = value;
    }

    public SettingInfo Info { get; }
    public short Min { get; }
    public short Max { get; }
    public short Value { get; set; }
    /// <summary>
    /// Only Accept moves the baseline. Assigning Value back to the original value clears Changed
    /// without any write.
    /// </summary>
    public short Original { get; private set; }
    public bool Changed { get { return Value != Original; } }

    /// <summary>Записано в рацию, теперь это базовое.</summary>
    public void Accept() { Original = Value; }
}
