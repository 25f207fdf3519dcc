/*
 * Shows and edits key assignments for the current session. Refresh builds the list of selectable
 * functions. It then picks which key rows to show, using the connected radio's firmware or,
 * without a radio, the slots that already hold assignments, and fills the grid with one KeyRow per
 * slot. Edits go into session.Keys.Functions through the rows. Check validates again after each
 * cell edit and at the end of each Refresh.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calrivik.Cps.Codeplug;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Keys;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.App.Pages;

/// <summary>Назначения клавиш: боковые, под экраном, на передней панели и на тангенте с клавиатурой.</summary>
public partial class KeysPage : UserControl, IPage
{
    /// <summary>
    /// Backs the grid. It is cleared and refilled on every Refresh, so the rows always match the
    /// slot layout chosen there.
    /// </summary>
    private readonly ObservableCollection<KeyRow> rows = new();

    public KeysPage(MainWindow window)
    {
        InitializeComponent();
        Grid.ItemsSource = rows;
        // Check is queued rather than called directly, so it runs after the edit handling finishes
        // and sees the committed value.
        Grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Check);
    }

    public void Refresh()
    {
        var session = Session.Current;
        IsEnabled = session.HasData;

        var items = Keys.KeyFunctions.Catalogue.ToList();
        // Each contact, in index order, becomes a choice whose code is ContactBase plus the
        // contact's index. With no codeplug loaded, no contact entries are added.
        foreach (var contact in session.Codeplug?.ContactList.OrderBy(contact => contact.Index) ?? Enumerable.Empty<Contact>())
            items.Add(new Keys.KeyFunctions.Entry((ushort)(Keys.KeyFunctions.ContactBase + contact.Index), $"Говорить с: {contact.Name}"));

        // Назначения, которые были в файле и выбрать их иначе нельзя.
        foreach (var code in session.Keys.Functions.Where(f => items.All(i => i.Code != f)).Distinct())
            items.Add(new Keys.KeyFunctions.Entry(code, Keys.KeyFunctions.Describe(code)));

        FunctionColumn.ItemsSource = items;

        // With a radio connected, the firmware variant decides the layout. Without one, slots 16
        // to 21 are checked, and a file with any of them set gets the SK3, P1 and P2 layout.
        bool mixedLayout = session.Radio != null
            ? FirmwareVariant.Of(session.Radio.Version) == FirmwareVariant.Dm1701
            : session.Keys.Functions.Take(22).Skip(16)
                .Any(function => function != Keys.KeyFunctions.None);
        bool frontPanel = session.Radio != null && FirmwareVariant.IsMd9600(FirmwareVariant.Of(session.Radio.Version));

        Lead.Text = frontPanel
            ? "Клавиши P1 и P2 на передней панели, коротко и долго, долгое нажатие цифр, звёздочки и решётки на тангенте с клавиатурой и её клавиши A, B и C. Пока у A, B и C стоит «Нет», они работают как обычно: A назад, B и C двигают курсор. Долгое нажатие P1 или P2 - самое длинное удержание. Если P1 или P2 зажата вместе с другой клавишей, это сдвиг, и своё назначение она не запускает."
            : $"{(mixedLayout ? "Боковые SK1, SK2 и SK3 и клавиши P1 и P2 под экраном, коротко и долго, и долгое нажатие цифр, звёздочки и решётки. " : "Боковые SK1 и SK2, коротко и долго, и долгое нажатие цифр, звёздочки и решётки. ")}Долгое нажатие боковой клавиши - самое длинное удержание. Если боковая зажата вместе с другой клавишей, это сдвиг, и своё назначение она не запускает.";

        Hints.Text =
            $"«Монитор (пока зажата)» ставится на долгое нажатие {(frontPanel ? "P1 или P2" : "SK1 или SK2")}: шумодав открыт, пока клавиша зажата. «Монитор (до следующего нажатия)» ставится на короткое: первое нажатие открывает шумодав, второе закрывает, вверху экрана горит МОН.\n\n«PTT второго канала» превращает {(frontPanel ? "P1 или P2" : "боковую клавишу")} во вторую PTT, когда включён двойной приём: она передаёт на канале B.\n\n«Говорить с: …» сразу выбирает контакт для передачи.";

        rows.Clear();
        // The keypad tangent rows always show for the front-panel variant. Without a radio, they
        // show only if some mic slot already holds a function other than None.
        bool micTangent = frontPanel || session.Radio == null && session.Keys.Functions
            .Where((function, i) => KeyMap.IsMicSlot(i)).Any(function => function != Keys.KeyFunctions.None);
        // The front-panel variant overrides the mixed layout, so its rows come only from the
        // micTangent flag.
        foreach (int slot in KeyMap.Slots(mixedLayout && !frontPanel, micTangent))
            rows.Add(new KeyRow(session.Keys, slot));
        Check();
    }

    private void Check() => Problems.Text = string.Join("\n", Session.Current.Keys.Check(Session.Current.Radio?.Version));

    private void OnDefaults(object sender, RoutedEventArgs e)
    {
        // Overwrites the functions from index 0 with the defaults. KeysEdited records the change,
        // and Refresh rebuilds the rows and runs Check again.
        KeyMap.Defaults.CopyTo(Session.Current.Keys.Functions, 0);

        Session.Current.KeysEdited = true;
        Refresh();
    }
}
