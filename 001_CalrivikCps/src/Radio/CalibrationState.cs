namespace Calrivik.Cps.Radio;

/// <summary>
/// Служебный пакет калибровки, только чтение: два кода генераторов и поправки
/// мощности на 14 частотах по 4 уровня, затем выбранные частота и уровень,
/// признаки передачи, открытого меню и рации на 10 Вт.
/// </summary>
public sealed class CalibrationState
{
    /// <summary>
    /// This is the number of power levels per frequency. LevelName supplies exactly four names, so
    /// this value and those names must change together.
    /// </summary>
    public const int Levels = 4;

    public sbyte[] Oscillator { get; } = new sbyte[2];
    /// <summary>
    /// Rows follow Frequencies by index, so both must keep 14 entries in the same order.
    /// </summary>
    public byte[,] Power { get; } = new byte[14, Levels];
    // Частоты калибровки, шаг 10 Гц.
    public static readonly uint[] Frequencies =
        { 13_500_000, 14_500_000, 15_500_000, 16_500_000, 17_500_000,
          40_000_000, 41_000_000, 42_000_000, 43_000_000, 44_000_000,
          45_000_000, 46_000_000, 47_000_000, 48_000_000 };
    public int SelectedFrequency { get; private set; }
    public int SelectedLevel { get; private set; }
    public bool Transmitting { get; private set; }
    public bool MenuOpen { get; private set; }
    /// <summary>
    /// Рация с верхним уровнем 10 Вт вместо 5 Вт.
    /// </summary>
    public bool TenWatt { get; private set; }
    /// <summary>
    /// Throws IndexOutOfRangeException for a level outside 0 to 3. The 10 W radio swaps 2 W for 5 W
    /// and puts 10 W at the top.
    /// </summary>
    public string LevelName(int level) => (TenWatt
        ? new[] { "250 мВт", "1 Вт", "5 Вт", "10 Вт" }
        : new[] { "250 мВт", "1 Вт", "2 Вт", "5 Вт" })[level];

    /// <summary>Частота текстом, например "144.000 МГц".</summary>
    public static string FrequencyText(int index)
        => $"{Frequencies[index] / 100_000.0:0.000} МГц".Replace(',', '.');

    /// <summary>
    /// Layout: bytes 0-1 are the oscillators, bytes 2-57 hold 14×4 power values, then frequency 58,
    /// level 59, an unused byte 60, transmit 61, menu 62 and the 10 W flag 63. So at least 64 bytes
    /// are needed, and any extra bytes are ignored.
    /// </summary>
    public static CalibrationState Parse(byte[] b)
    {
        if (b.Length < 64) throw new IOException("Рация прислала неполную калибровку");
        var s = new CalibrationState();
        // The cast reinterprets the byte as signed, for example 0xFF becomes -1.
        s.Oscillator[0] = (sbyte)b[0];
        s.Oscillator[1] = (sbyte)b[1];
        int p = 2;
        for (int band = 0; band < 14; band++)
            for (int lvl = 0; lvl < Levels; lvl++)
                s.Power[band, lvl] = b[p++];
        // Stored as read, with no range check. A value of 14 or more would make FrequencyText
        // throw.
        s.SelectedFrequency = b[p++];
        s.SelectedLevel = b[p++];
        p++; // пропускаемый байт
        s.Transmitting = b[p++] != 0;
        s.MenuOpen = b[p++] != 0;
        s.TenWatt = b[p] != 0;
        return s;
    }
}
