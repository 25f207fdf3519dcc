/*
 * A static catalog of the radio's settings. It defines the group titles, the order in which groups
 * are listed, and one SettingInfo per firmware setting id, giving its label, kind, unit, scale and
 * offset, choices and hint. Find(id) looks an id up in All. Find(id, version) starts from the same
 * entry and, only for the two microphone levels, returns a copy rescaled to decibels, with an
 * offset chosen by firmware variant. FactoryTxId and its warning text mark the setting that opens
 * transmission beyond the amateur bands.
 */
namespace Calrivik.Cps.Settings;

/// <summary>
/// Каталог настроек рации: группы, подписи, единицы и пояснения.
/// </summary>
public static class SettingsCatalog
{
    /// <summary>
    /// Every entry in All takes one of these seven strings as its Group, so they act as both the
    /// grouping key and the visible title.
    /// </summary>
    public const string Display = "Экран";
    public const string Audio = "Звук и микрофон";
    public const string Radio = "Приём и передача";
    public const string Dmr = "DMR";
    public const string Scan = "Сканирование";
    public const string Power = "Питание и клавиатура";
    public const string Service = "Калибровка и служебное";

    /// <summary>
    /// This list fixes the order in which groups are presented, which differs from declaration
    /// order: reception and transmission come first, then DMR, then display. Each group constant
    /// appears here exactly once.
    /// </summary>
    public static readonly string[] Groups =
        { Radio, Dmr, Display, Audio, Scan, Power, Service };

    /// <summary>
    /// Entries are not sorted by id. Because Find returns the first match, a repeated id would make
    /// any later entry unreachable. Shown values follow raw * Scale + Offset. For example, scan
    /// step id 56 (Scale 30, Offset 30) shows raw 2 as 90 ms, and VOX tail id 35 (Scale 0.5, Offset
    /// -0.5) shows raw 3 as 1.0 s. MicDmr, MicFm and FactoryTxId are constants, so this initializer
    /// can use them even though they are declared below it.
    /// </summary>
    public static readonly SettingInfo[] All = new SettingInfo[]
    {
        // Приём и передача
        new(1, Radio, "Двойной приём", SettingKind.Toggle, Hint: "Слушать оба канала, A и B, по очереди"),
        new(40, Radio, "Мощность по умолчанию", SettingKind.Choice, Choices: Firmware.PowerLevels.Radio5W,
            Hint: "Для каналов без своей мощности, у них в таблице каналов стоит «общая»"),
        new(FactoryTxId, Radio, "Передача на всех частотах рации", SettingKind.Toggle,
            Hint: "Выключено: передача только на радиолюбительских 144-146 и 430-440 МГц. Включено: " +
                  "на всех заводских 136-174 и 400-480 МГц, под вашу ответственность"),
        new(43, Radio, "Запрет передачи", SettingKind.Toggle, Hint: "Рация только принимает"),
        new(79, Radio, "Ждать тишину перед передачей", SettingKind.Toggle,
            Hint: "PTT не включит передачу, пока в канале кто-то говорит. Через репитер с хвостом лучше выключить"),
        new(44, Radio, "Шумодав VHF", SettingKind.Number, Unit: "из 21"),
        new(45, Radio, "Шумодав 220 МГц", SettingKind.Number, Unit: "из 21"),
        new(46, Radio, "Шумодав UHF", SettingKind.Number, Unit: "из 21"),
        new(51, Radio, "Фильтр FM по тону", SettingKind.Choice, Choices: new[] { "Нет", "CTCSS/DCS" }),
        new(54, Radio, "PTT с фиксацией", SettingKind.Toggle, Hint: "Нажал - передача, нажал ещё раз - приём"),
        new(36, Radio, "Сигнал перед лимитом передачи", SettingKind.Number, Unit: "с", Scale: 5),
        new(74, Radio, "Включаться в режиме", SettingKind.Choice, Choices: new[] { "VFO", "Каналы" }),
        // DMR
        new(47, Dmr, "Частные вызовы", SettingKind.Choice, Choices: new[] { "Не принимать", "Спрашивать", "Принимать по PTT" }),
        new(48, Dmr, "Фильтр по адресату", SettingKind.Choice,
            Choices: new[] { "Нет", "Группа канала", "Только от контактов", "Список групп" },
            Hint: "«Только от контактов»: рация пропускает вызов, только если ID говорящего " +
                  "есть в контактах как личный"),
        new(49, Dmr, "Фильтр CC и слота", SettingKind.Choice, Choices: new[] { "Нет", "CC", "Слот", "CC и слот" }),
        new(50, Dmr, "Удержание найденного слота", SettingKind.Number, Unit: "с"),
        new(52, Dmr, "АРУ приёма DMR", SettingKind.Number, Unit: "из 8", Hint: "0 - выключена"),
        new(53, Dmr, "Не проверять CRC", SettingKind.Toggle),
        new(84, Dmr, "Свои координаты в эфир, раз в", SettingKind.Number, Unit: "мин",
            Hint: "0 - выключено. Рация сама выходит в DMR на 7 секунд и передаёт своё положение в " +
                  "Talker Alias, когда канал свободен. Нужны GPS или положение, заданное в рации"),
        new(18, Dmr, "Порядок имени звонящего", SettingKind.Choice,
            Choices: new[] { "Контакты, база, псевдоним", "База, контакты, псевдоним", "Псевдоним, контакты, база", "Псевдоним, база, контакты" }),
        new(19, Dmr, "Позывной и имя", SettingKind.Choice, Choices: new[] { "В одну строку", "В две строки", "Как поместится" }),
        new(22, Dmr, "Показывать последнего", SettingKind.Number, Unit: "с", Hint: "0 - не показывать"),
        // Экран
        new(10, Display, "Режим подсветки", SettingKind.Choice, Choices: new[] { "Авто", "Шумодав", "Ручной", "Кнопки" },
            Hint: "Авто и Шумодав гаснут сами, Ручной не гаснет никогда: свет включает и выключает кнопка. " +
                  "В рации: Экран, Режим"),
        new(11, Display, "Подсветка гаснет через", SettingKind.Number, Unit: "с", Hint: "0 - не гаснет. В рации: Экран, Подсветка"),
        new(12, Display, "Яркость днём", SettingKind.Number, Unit: "%"),
        new(13, Display, "Яркость ночью", SettingKind.Number, Unit: "%"),
        new(14, Display, "Яркость в покое", SettingKind.Number, Unit: "%"),
        new(15, Display, "Ночная тема по времени", SettingKind.Toggle),
        new(80, Display, "Крупная частота на главном", SettingKind.Toggle, Hint: "Частота вместо имени канала, имя мелко ниже"),
        new(81, Display, "Один канал на главном", SettingKind.Toggle,
            Hint: "Без второго канала внизу: на его месте частоты, CC и ID или тоны. " +
                  "При двойном приёме второй канал виден всё равно"),
        new(2, Display, "Экран светится до конца приёма", SettingKind.Toggle),
        new(75, Display, "Плавная подсветка", SettingKind.Number, Unit: "с", Scale: 0.1,
            Hint: "Столько гаснет экран, загорается вдвое быстрее. 0 - сразу"),
        new(76, Display, "Диод: непрочитанные SMS", SettingKind.Toggle, Hint: "Зелёная вспышка раз в 4 секунды"),
        new(77, Display, "Диод: разряд батареи", SettingKind.Toggle, Hint: "Красная вспышка раз в 6 секунд"),
        new(78, Display, "Диод: нажатие клавиш", SettingKind.Toggle, Hint: "Короткая зелёная вспышка"),
        new(16, Display, "Часы в шапке", SettingKind.Toggle),
        new(17, Display, "Напряжение вместо процентов", SettingKind.Toggle),
        new(20, Display, "Расстояние до ретранслятора", SettingKind.Toggle),
        new(21, Display, "На экране канала", SettingKind.Choice, Choices: new[] { "Ничего", "Слот", "Мощность", "Слот и мощность" }),
        // Звук и микрофон
        new(30, Audio, "Громкость сигналов", SettingKind.Number, Hint: "0 - громче всего, 10 - тише всего"),
        new(37, Audio, "Подсказки", SettingKind.Choice, Choices: new[] { "Тихо", "Сигналы", "Без клавиш", "Голос 1", "Голос 2", "Голос 3" }),
        new(85, Audio, "Сигнал в конце своей передачи на FM", SettingKind.Toggle,
            Hint: "Короткий тон, как в конце передачи на DMR"),
        new(86, Audio, "Сигнал конца приёма на FM", SettingKind.Toggle,
            Hint: "Когда собеседник отпустил PTT. Звучит, если в меню рации включён «Сигнал приёма»"),
        new(87, Audio, "Сигнал конца приёма на DMR", SettingKind.Toggle, Hint: "То же на цифровых каналах"),
        new(MicDmr, Audio, "Микрофон DMR", SettingKind.Number, Unit: "из 15"),
        new(MicFm, Audio, "Микрофон FM", SettingKind.Number, Unit: "из 15"),
        new(34, Audio, "Порог VOX", SettingKind.Number, Hint: "Меньше - срабатывает от более тихого голоса. Включается VOX в свойствах канала"),
        new(35, Audio, "Хвост VOX", SettingKind.Number, Unit: "с", Scale: 0.5, Offset: -0.5),
        // Сканирование
        new(55, Scan, "Пауза на сигнале", SettingKind.Number, Unit: "с"),
        new(56, Scan, "Шаг сканирования", SettingKind.Number, Unit: "мс", Scale: 30, Offset: 30),
        new(57, Scan, "На сигнале", SettingKind.Choice, Choices: new[] { "Держать", "Пауза", "Остановить" }),
        new(58, Scan, "Сканировать при включении", SettingKind.Toggle),
        new(69, Scan, "Роуминг", SettingKind.Choice, Choices: new[] { "Выкл", "Вручную", "5 км", "10 км", "20 км" }),
        // Питание и клавиатура
        new(82, Power, "Предупреждать о разряде", SettingKind.Choice,
            Choices: new[] { "Нет", "С 5%", "С 10%", "С 15%", "С 20%", "С 25%", "С 30%" },
            Hint: "Сигнал и надпись при этом заряде и дальше на каждых 5%"),
        new(60, Power, "Экономия питания", SettingKind.Number, Unit: "из 5"),
        new(61, Power, "Автовыключение", SettingKind.Number, Unit: "мин", Scale: 30, Hint: "0 - не выключаться"),
        new(62, Power, "Приём продлевает автовыключение", SettingKind.Toggle),
        new(63, Power, "Безопасное включение", SettingKind.Toggle, Hint: "Включение только с зажатой SK1"),
        new(64, Power, "Долгое нажатие", SettingKind.Number, Unit: "с", Scale: 0.1),
        new(65, Power, "Повтор клавиши", SettingKind.Number, Unit: "с", Scale: 0.1),
        new(66, Power, "Автоблокировка", SettingKind.Number, Unit: "мин", Scale: 0.5, Hint: "0 - выключена"),
        new(72, Power, "Все светодиоды выключены", SettingKind.Toggle),
        new(73, Power, "Каналы только для чтения", SettingKind.Toggle),
        // Калибровка и служебное
        new(67, Service, "Хотспот", SettingKind.Choice,
            Choices: new[] { "Выкл", "MMDVM", "", "Волна" }),
        new(68, Service, "Часовой пояс", SettingKind.Number,
            Hint: "Служебное значение: бит 7 - местное время, 64 - UTC, шаг 15 минут"),
        new(70, Service, "Калибровка температуры", SettingKind.Number, Unit: "°C", Scale: 0.5),
        new(71, Service, "Калибровка батареи", SettingKind.Number,
            Hint: "5 - без поправки, шаг 0.1 В"),
    };

    /// <summary>
    /// These two ids are the only ones that Find(id, version) rewrites. Being private constants,
    /// they also serve as the ids of the two microphone entries in All.
    /// </summary>
    const ushort MicDmr = 32, MicFm = 33; // уровни микрофона

    /// <summary>
    /// Returns null when no entry has the id. The search is linear over All in declaration order.
    /// </summary>
    public static SettingInfo? Find(ushort id)
    {
        return All.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// То же, но уровни микрофона показываются в дБ; смещение шкалы зависит
    /// от варианта прошивки.
    /// </summary>
    public static SettingInfo? Find(ushort id, string? version)
    {
        // The plain catalog entry is returned as is when the id is unknown, when no firmware
        // version is given, or when the id is neither microphone level. In those cases both
        // overloads give the same object.
        SettingInfo? info = Find(id);
        if (info is null || version is null || (id != MicDmr && id != MicFm)) return info;
        // The variant is derived from the version string, and only the MD9600 test decides which
        // pair of offsets applies.
        bool md9600 = Firmware.FirmwareVariant.IsMd9600(Firmware.FirmwareVariant.Of(version));
        // dB is the raw step that should read 0 dB. It is 8 or 5 for the DMR microphone and 6 or 4
        // for FM, the larger value on MD9600. With Scale 3 and Offset -3 * dB, raw = dB maps to
        // exactly 0. For MicDmr on a non-MD9600 firmware, dB = 5 and Offset = -15, so raw 0 shows
        // -15 dB and raw 15 shows 30 dB.
        int dB = id == MicDmr ? (md9600 ? 8 : 5) : (md9600 ? 6 : 4);
        // The with expression makes a modified copy, so the entry in All keeps its raw scale and
        // Find(id) without a version still reports the original units. Since Scale and Offset are
        // whole numbers here, Format prints integers, and Raw turns a shown -6 dB back into (-6 +
        // 15) / 3 = 3 in the MicDmr example.
        return info with { Unit = "дБ", Scale = 3, Offset = -3 * dB };
    }
    /// <summary>
    /// Find(83) returns the Toggle entry in the Radio group whose hint contrasts the amateur bands
    /// with the full factory range. The constant is public, so it can be matched against a
    /// setting's Id.
    /// </summary>
    public const ushort FactoryTxId = 83;
    // Предупреждение перед включением передачи на всех заводских частотах.
    public const string FactoryTxDisclaimer =
        "Рация будет передавать на всех заводских частотах: 136-174 и 400-480 МГц. Вне радиолюбительских " +
        "участков 144-146 и 430-440 МГц выходить в эфир можно только с правом на эти частоты: служебные " +
        "частоты вашей организации, разрешение или регистрация в Роскомнадзоре. Слушать можно везде, передача " +
        "без разрешения нарушает закон. За неё отвечает владелец рации, а не авторы прошивки и CPS. " +
        "Включаете под свою ответственность?";
}
