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

    /// <summary>Поле заполняется 0xFF, текст обрезается по длине поля; если последний байт текста сам равен 0xFF, за ним ставится ноль, чтобы Read его не отбросил.</summary>
    public static void Write(Span<byte> field, string value)
    {
        field.Fill(0xFF);
        byte[] bytes = Cp1251.GetBytes(value ?? "");
        int count = Math.Min(bytes.Length, field.Length);
        bytes.AsSpan(0, count).CopyTo(field);
        // No terminator is written when the text fills the field exactly; Read then stops at the
        // field length.
        if (count > 0 && count < field.Length && bytes[count - 1] == 0xFF) field[count] = 0;
    }

    /// <summary>Строка в байтах Windows-1251.</summary>
    public static byte[] Bytes(string value) => Cp1251.GetBytes(value ?? "");

    /// <summary>Байты Windows-1251 в строку.</summary>
    public static string FromBytes(ReadOnlySpan<byte> bytes) => Cp1251.GetString(bytes);

    /// <summary>Переживает ли строка кодирование в Windows-1251 без замен.</summary>
    public static bool Fits(string value) => Cp1251.GetString(Cp1251.GetBytes(value)) == value;
}
