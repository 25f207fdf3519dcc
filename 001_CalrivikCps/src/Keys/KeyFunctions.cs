namespace Calrivik.Cps.Keys;

/// <summary>
/// Функции, которые можно поставить на клавишу. Код 0 — «Нет»; вызов контакта — 16384 плюс номер контакта.
/// </summary>
public static class KeyFunctions
{
    public sealed record Entry(ushort Code, string Text);

    public const ushort None = 0, MonitorHold = 1, MonitorToggle = 2, SecondPtt = 3;
    public const ushort ContactBase = 16384;

    /// <summary>
    /// Codes are what the radio stores, so an entry may be renamed but never renumbered.
    /// </summary>
    public static readonly Entry[] Catalogue =
    [
        new(None, "Нет"),
        new(MonitorHold, "Монитор (пока зажата)"),
        new(MonitorToggle, "Монитор (до следующего нажатия)"),
        new(SecondPtt, "PTT второго канала"),
        new(4, "Мощность"),
        new(5, "Сканирование"),
        new(6, "Двойной приём"),
        new(7, "Подсветка"),
        new(8, "Блокировка клавиатуры"),
        new(9, "Канал A / канал B"),
    ];

    /// <summary>Текст для любого кода, в том числе незнакомого.</summary>
    public static string Describe(ushort code) =>
        Catalogue.FirstOrDefault(e => e.Code == code)?.Text
        ?? (code >= ContactBase ? $"Говорить с: контакт {code - ContactBase}" : $"Неизвестная функция {code}");
}
