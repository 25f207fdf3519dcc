namespace Calrivik.Cps.Radio;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Журнал сбоев, который носит с собой радиостанция.
///
/// Когда прошивка падает, она записывает запись о себе: на каком адресе сбой,
/// чем именно, какой он по счёту и в каком режиме случился.
/// </summary>
public sealed record CrashRecord(
    byte Cause, bool Seen, uint Count, uint UptimeMs,
    uint Pc, uint Lr, uint Sp, uint Psr,
    uint Cfsr, uint Hfsr, uint Mmfar, uint Bfar,
    short Menu, string Task, string Build)
{
    /// <summary>Размер записи в байтах.</summary>
    public const int Size = 104;

    /// <summary>
    /// Разбор побайтно уложенной записи. Длину снаружи не проверяем:
    /// BinaryPrimitives и AsSpan уже бросают на выходе за границу, а отдельная проверка
    /// только дублировала бы их.
    /// </summary>
    public static CrashRecord Parse(byte[] b)
    {
        // Fields are little-endian at fixed offsets; bytes 0-5, 32-51, 70-71 and 100-103 are not
        // read. The last read ends at byte 100, so a shorter array throws rather than yielding a
        // partial record.
        uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
        string S(int o, int n)
        {
            var s = b.AsSpan(o, n);
            // A field with no zero byte takes all n bytes, so a full 16-byte task name has no
            // terminator. Non-ASCII bytes decode as '?'.
            int i = s.IndexOf((byte)0);
            return Encoding.ASCII.GetString(i < 0 ? s : s[..i]);
        }
        return new CrashRecord(
            Cause: b[6], Seen: b[7] != 0,
            Count: U(8), UptimeMs: U(12),
            Pc: U(16), Lr: U(20), Sp: U(24), Psr: U(28),
            Cfsr: U(52), Hfsr: U(56), Mmfar: U(60), Bfar: U(64),
            Menu: BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(68)),
            Task: S(72, 16), Build: S(88, 12));
    }

    /// <summary>Причину одной строкой — она же первое, что посмотрит человек.</summary>
    public string CauseText => Cause switch
    {
        1 => "сбой процессора",
        2 => "зависание",
        3 => "завис приём DMR",
        4 => "завис звук",
        5 => "ошибка в ОС",
        6 => "мало стека",
        7 => "мало памяти",
        _ => "?",
    };

    /// <summary>
    /// Uptime is truncated to whole seconds: 1999 ms prints as 1 s. Registers print as eight hex
    /// digits.
    /// </summary>
    public override string ToString() =>
        $"{CauseText}, раз {Count}, через {UptimeMs / 1000} с после включения, экран {Menu}, задача {Task}, сборка {Build}\n" +
        $"PC {Pc:X8} LR {Lr:X8} SP {Sp:X8} PSR {Psr:X8}\n" +
        $"CFSR {Cfsr:X8} HFSR {Hfsr:X8} MMFAR {Mmfar:X8} BFAR {Bfar:X8}";
}
