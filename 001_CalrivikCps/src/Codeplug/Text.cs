using System.Text;

namespace Calrivik.Cps.Codeplug;

/// <summary>Текстовые поля радио в кодировке Windows-1251; свободная часть поля заполнена байтами 0xFF.</summary>
public static class Text
{
    static readonly Encoding Cp1251;
    /// <summary>
    /// Code page 1251 is not available in .NET until the provider is registered. Replacement
    /// fallback makes unmappable chars become "?", which is what lets Fits detect them.
    /// </summary>
    static Text() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); Cp1251 = Encoding.GetEncoding(1251, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback); }

    /// <summary>До первого нулевого байта; если нуля нет — без хвостовых байтов 0xFF.</summary>
    public static string Read(ReadOnlySpan<byte> field)
    {
        int end = 0;
        while (end < field.Length && field[end] != 0) end++;
        // 0xFF trimming applies only when the field has no zero, because Write fills the unused
        // bytes with 0xFF.
        if (end == field.Length) while (end > 0 && field[end - 1] == 0xFF) end--;
        return Cp1251.GetString(field[..end]);
    }

    /// <summary>Поле заполняется 0xFF, текст обрезается по длине поля; если последний байт текста сам равен 0xFF, за ним ставится ноль, чтобы Read его не отбросил (текст во всё поле уступает нулю свой последний байт).</summary>
    public static void Write(Span<byte> field, string value)
    {
        field.Fill(0xFF);
        byte[] bytes = Cp1251.GetBytes(value ?? "");
        int count = Math.Min(bytes.Length, field.Length);
        // A text that fills the field needs no terminator unless it ends in 0xFF: then its last
        // byte gives way to the zero, or Read would drop every trailing 0xFF.
        if (count > 0 && count == field.Length && bytes[count - 1] == 0xFF) count--;
        bytes.AsSpan(0, count).CopyTo(field);
        if (count > 0 && count < field.Length && bytes[count - 1] == 0xFF) field[count] = 0;
    }

    /// <summary>Строка в байтах Windows-1251.</summary>
    public static byte[] Bytes(string value) => Cp1251.GetBytes(value ?? "");

    /// <summary>Байты Windows-1251 в строку.</summary>
    public static string FromBytes(ReadOnlySpan<byte> bytes) => Cp1251.GetString(bytes);

    /// <summary>Переживает ли строка кодирование в Windows-1251 без замен.</summary>
    public static bool Fits(string value) => Cp1251.GetString(Cp1251.GetBytes(value)) == value;
}
