/*
 * Shows the session's radio settings in cards, one per catalog group, with a switch, a drop-down
 * or a number stepper in each row, and writes changed values back to the radio. Refresh rebuilds
 * every control from Session.Current.Settings. Each editor writes straight into its SettingValue
 * and registers a refresher that copies the value back into the control. Undo restores the
 * Original values and runs those refreshers. Apply sends only the changed values over a RadioLink
 * on a worker thread, then accepts them. UpdateButtons enables Apply and Undo while any setting
 * reports Changed.
 */
using System.Windows;
using System.Windows.Controls;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Settings;

namespace Calrivik.Cps.App.Pages;

public partial class SettingsPage : UserControl, IPage
{
    readonly MainWindow window;
    /// <summary>
    /// Actions that copy each SettingValue back into its control. Every Refresh empties and refills
    /// this list, so it only covers the controls currently shown.
    /// </summary>
    readonly List<Action> refreshers = [];

    public SettingsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
    }

    public void Refresh()
    {
        Groups.Children.Clear();
        // Refreshers from the previous build point at discarded controls, so they are dropped
        // along with them.
        refreshers.Clear();
        List<SettingValue> items = Session.Current.Settings;
        // With no settings, a hint replaces the cards, and HasData picks the wording: data was
        // read but holds no settings, or nothing has been read yet.
        if (items.Count == 0)
        {
            Groups.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                FontSize = 14,
                Text = Session.Current.HasData
                    ? "Настройки читаются только с рации, в файле кодплага их нет. Подключите рацию и нажмите «Прочитать из рации». " +
                      "Если рация прочитана, а настроек нет, в ней прошивка старше 47907e5: обновите её на странице «Прошивка»."
                    : "Подключите рацию и нажмите «Прочитать из рации»."
            });
            UpdateButtons();
            return;
        }
        // Cards follow the catalog's group order, and a group with no matching settings gets no
        // card. Settings whose group is missing from SettingsCatalog.Groups are not shown at all.
        foreach (string group in SettingsCatalog.Groups)
        {
            List<SettingValue> inGroup = items.Where(s => s.Info.Group == group).ToList();
            if (inGroup.Count == 0) continue;
            Border card = new()
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 16),
                Padding = new Thickness(20, 16, 20, 8)
            };
            StackPanel content = new();
            content.Children.Add(new TextBlock { Text = group, Style = (Style)FindResource("SectionTitle") });
            // The last row of a group gets no divider: with three settings, rows 0 and 1 get a
            // bottom line and row 2 does not.
            for (int i = 0; i < inGroup.Count; i++) content.Children.Add(Row(inGroup[i], i < inGroup.Count - 1));
            card.Child = content;
            Groups.Children.Add(card);
        }
        UpdateButtons();
    }

    FrameworkElement Row(SettingValue s, bool divider)
    {
        Grid grid = new()
        {
            Margin = new Thickness(0),
            MinHeight = 52
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 24, 8) };
        text.Children.Add(new TextBlock { Text = s.Info.Label, FontSize = 14 });
        if (s.Info.Hint.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = s.Info.Hint,
                Style = (Style)FindResource("Caption"),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        grid.Children.Add(text);
        // A Choice setting falls back to the stepper when it has no Choices or its Max indexes
        // past the name list, for example Max 5 with four names. This keeps the Names(...)[v]
        // lookups in Choice in range.
        FrameworkElement control = s.Info.Kind switch
        {
            SettingKind.Toggle => Toggle(s),
            SettingKind.Choice when s.Info.Choices is not null && s.Max < Names(s.Info).Length => Choice(s),
            _ => Number(s)
        };
        control.VerticalAlignment = VerticalAlignment.Center;
        // The stepper is a Panel that names its own parts for automation, so only single controls
        // get the row's label and hint here.
        if (control is not Panel)
        {
            System.Windows.Automation.AutomationProperties.SetName(control, s.Info.Label);
            System.Windows.Automation.AutomationProperties.SetHelpText(control, s.Info.Hint);
        }
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        Border row = new() { Child = grid };
        if (divider)
        {
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            // A resource reference, unlike FindResource, follows later changes to the Line brush.
            row.SetResourceReference(Border.BorderBrushProperty, "Line");
        }
        return row;
    }

    FrameworkElement Toggle(SettingValue s)
    {
        CheckBox box = new() { Style = (Style)FindResource("Switch"), IsChecked = s.Value != 0 };
        box.Click += (_, _) =>
        {
            // Switching the factory transmit setting on from off needs confirmation. On cancel the
            // box goes back to unchecked and the value stays 0.
            if (s.Info.Id == SettingsCatalog.FactoryTxId && box.IsChecked == true && s.Value == 0 && !Message.Ask(window,
                    "Передача на всех частотах",
                    SettingsCatalog.FactoryTxDisclaimer,
                    "Принимаю, включить", "Отмена"))
            {
                box.IsChecked = false;
                return;
            }
            s.Value = (short)(box.IsChecked == true ? 1 : 0);
            UpdateButtons();
        };
        refreshers.Add(() => box.IsChecked = s.Value != 0);
        return box;
    }

    FrameworkElement Choice(SettingValue s)
    {
        ComboBox combo = new() { Width = 240 };
        // Only indexes from Min to Max that have a non-empty name become items. Tag keeps the raw
        // value, so gaps in the name list don't shift the values.
        for (int v = s.Min; v <= s.Max; v++)
            if (Names(s.Info)[v].Length > 0)
                combo.Items.Add(new ComboBoxItem { Content = Names(s.Info)[v], Tag = (short)v });
        // If no item matches the current value, SelectedItem becomes null and the box shows
        // nothing.
        void SelectCurrent() => combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (short)i.Tag == s.Value);
        SelectCurrent();
        combo.SelectionChanged += (_, _) =>
        {
            // A null selection from SelectCurrent raises SelectionChanged without an item, and the
            // value is left as it is.
            if (combo.SelectedItem is not ComboBoxItem item) return;
            s.Value = (short)item.Tag;
            UpdateButtons();
        };
        refreshers.Add(SelectCurrent);
        return combo;
    }

    FrameworkElement Number(SettingValue s)
    {
        string format(short v) => s.Info.Format(v);
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        Button minus = new() { Content = "−", Width = 38, Padding = new Thickness(0) };
        TextBox box = new()
        {
            Width = 76,
            TextAlignment = TextAlignment.Center,
            Text = format(s.Value),
            Margin = new Thickness(6, 0, 6, 0)
        };
        Button plus = new() { Content = "+", Width = 38, Padding = new Thickness(0) };
        TextBlock unit = new()
        {
            Text = s.Info.Unit,
            Width = 56,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("Caption"),
            FontSize = 13
        };
        // Every edit goes through Set, which clamps to Min..Max before the cast to short. With Min
        // 0, pressing minus at 0 gives -1, which is clamped back to 0.
        void Set(int raw)
        {
            s.Value = (short)Math.Clamp(raw, s.Min, s.Max);
            box.Text = format(s.Value);
            UpdateButtons();
        }
        minus.Click += (_, _) => Set(s.Value - 1);
        plus.Click += (_, _) => Set(s.Value + 1);
        // Typed text is read on focus loss with a comma taken as the decimal point, so "12,5"
        // parses as 12.5. Info.Raw turns that number into the int that Set clamps. Text that
        // doesn't parse is replaced with the current value.
        box.LostKeyboardFocus += (_, _) =>
        {
            if (double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double w)) Set(s.Info.Raw(w));
            else box.Text = format(s.Value);
        };
        // Trim drops the trailing space when Unit is empty.
        box.ToolTip = $"от {format(s.Min)} до {format(s.Max)} {s.Info.Unit}".Trim();
        string spoken = s.Info.Unit.Length > 0 ? ", " + s.Info.Unit : "";
        System.Windows.Automation.AutomationProperties.SetName(box, s.Info.Label + spoken);
        System.Windows.Automation.AutomationProperties.SetHelpText(box,
            (s.Info.Hint + " " + box.ToolTip).Trim());
        System.Windows.Automation.AutomationProperties.SetName(minus, "Меньше: " + s.Info.Label);
        System.Windows.Automation.AutomationProperties.SetName(plus, "Больше: " + s.Info.Label);
        refreshers.Add(() => box.Text = format(s.Value));
        panel.Children.Add(minus);
        panel.Children.Add(box);
        panel.Children.Add(plus);
        panel.Children.Add(unit);
        return panel;
    }

    void UpdateButtons()
    {
        int changed = Session.Current.Settings.Count(s => s.Changed);
        ApplyButton.IsEnabled = UndoButton.IsEnabled = changed > 0;
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        // Only the values are reset here. The refreshers then bring the existing controls in line,
        // because nothing is rebuilt.
        foreach (SettingValue s in Session.Current.Settings) s.Value = s.Original;
        foreach (Action refresh in refreshers) refresh();
        UpdateButtons();
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        // The changed list is fixed before the worker starts, so exactly these settings are
        // written and later accepted.
        List<SettingValue> changed = Session.Current.Settings.Where(s => s.Changed).ToList();
        await window.Busy("Запись настроек", async progress =>
        {
            List<string> clamped = await Task.Run(() =>
            {
                using Radio.RadioLink link = Radio.RadioLink.Open();
                List<string> adjusted = [];
                for (int i = 0; i < changed.Count; i++)
                {
                    // A SetSetting result of 2 marks a value the radio adjusted, and its label is
                    // kept for the status message.
                    if (link.SetSetting(changed[i].Info.Id, changed[i].Value) == 2) adjusted.Add(changed[i].Info.Label);
                    // Progress is the fraction of writes done: with four changes it reports 0.25,
                    // 0.5, 0.75 and 1.0.
                    progress.Report((i + 1.0) / changed.Count);
                }
                // An adjusted value is read back, so the page shows and keeps what the radio holds.
                if (adjusted.Count > 0)
                    foreach (Radio.RegistryEntry held in link.ReadSettings())
                        foreach (SettingValue s in changed) if (s.Info.Id == held.Id) s.Value = held.Value;
                return adjusted;
            });
            // Accept runs on each written setting after any read-back values have been copied in.
            foreach (SettingValue s in changed) s.Accept();
            // Refreshers run only when the radio adjusted something, because otherwise the
            // controls already show the written values.
            if (clamped.Count > 0) foreach (Action refresh in refreshers) refresh();
            UpdateButtons();
            window.Status($"Записано настроек: {changed.Count}. Они уже действуют в рации" + (clamped.Count > 0
                ? ". Рация поправила вне допустимого: " + string.Join(", ", clamped) : ""));
        });
    }

    /// <summary>
    /// The Radio5W list is replaced by the names PowerLevels.For returns for the connected radio's
    /// version, which is passed as null when no radio is set. Every other setting uses its own
    /// Choices.
    /// </summary>
    static string[] Names(SettingInfo info) => info.Choices == PowerLevels.Radio5W
        ? PowerLevels.For(Session.Current.Radio?.Version)
        : info.Choices!;
}
