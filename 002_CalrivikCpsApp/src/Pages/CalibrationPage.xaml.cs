/*
 * Drives the radio's calibration menu from a grid of power values per frequency and level, plus
 * two oscillator offsets. Every radio action goes through Link, which opens a fresh RadioLink for
 * each call. On a link failure, Link stops transmission and shows a warning, and the local
 * CalibrationState is left unchanged. OnOpen must run first: it reads the state that Show loads
 * into the rows, and only then are the grid and the other controls enabled. Choosing a table cell
 * or an oscillator button moves the radio's cursor first; steps and edits then change the value
 * there and copy it into the state once the radio accepts it. Transmission is refreshed by a
 * one-second timer and stopped on timeout, close, unload or application exit.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Calrivik.Cps.Firmware;
using Calrivik.Cps.Radio;

namespace Calrivik.Cps.App.Pages;

/// <summary>
/// Power calibration: per frequency and level power tables plus the
/// transmitter frequency offsets.
/// </summary>
public partial class CalibrationPage : UserControl, IPage
{
    private readonly MainWindow window;
    /// <summary>
    /// One row per frequency index, added in order by Show, so rows[f] is always the row for
    /// frequency f; SetPower relies on that.
    /// </summary>
    private readonly ObservableCollection<CalRow> rows = new();

    /// <summary>One click on the built-in Tx cannot outlast this.</summary>
    private const int TxLimitSeconds = 30;

    /// <summary>
    /// Each tick repeats the transmit hold and checks the time limit; the timer runs only between
    /// OnTx and StopTx.
    /// </summary>
    private readonly DispatcherTimer keepTx = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Null until the calibration menu has been read, and again after OnClose; handlers that touch
    /// values return early while it is null.
    /// </summary>
    private CalibrationState? state;
    /// <summary>
    /// UTC start of the current transmission, compared with TxLimitSeconds on every timer tick.
    /// </summary>
    private DateTime txSince;
    private bool transmitting;

    // The cell in the grid or the offset form below it, whichever was
    // used last; the Up/Down buttons act on that.
    private int freq;
    private int level;
    /// <summary>
    /// -1 while a table cell is the target of Up/Down; 0 or 1 when an oscillator button was used
    /// last, used as the index into Oscillator.
    /// </summary>
    private int oscBand = -1;

    public CalibrationPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();

        Grid.ItemsSource = rows;
        Grid.CurrentCellChanged += (_, _) => OnCell();

        // After the edit so the table reads the new value.
        Grid.CellEditEnding += (_, e) => Dispatcher.BeginInvoke(
            () => OnEdited(e.Row.Item as CalRow));

        keepTx.Tick += (_, _) => KeepTransmitting();
        // Leaving the page and quitting the application both go through StopTx, so a running
        // transmission is switched off on the way out.
        Unloaded += (_, _) => StopTx();
        Application.Current.Exit += (_, _) => StopTx();
    }

    /// <summary>
    /// Called when this page becomes active. The page is closed for MD-9600
    /// and DM-32; without a radio, transmission is stopped.
    /// </summary>
    public void Refresh()
    {
        var variant = FirmwareVariant.Of(Session.Current.Radio?.Version);
        // Without a radio the variant checks are skipped, so both flags stay false and the normal
        // layout shows, but with its controls disabled.
        var md = Session.Current.Radio is not null && FirmwareVariant.IsMd9600(variant);
        var dm = Session.Current.Radio is not null && FirmwareVariant.IsDm32(variant);
        var other = md || dm;

        // Opening is offered only for a connected radio of a supported kind; the grid and the
        // other buttons stay disabled until Show runs after a successful read.
        OpenButton.IsEnabled = Session.Current.Radio is not null && !other;

        // DM-32 keeps its factory calibration and MD-9600 has its own table.
        // Neither is UV380's, which is what this page writes.
        OtherRadioNote.Text = dm
            ? "DM-32 работает по заводской калибровке Baofeng: Волна читает её " +
              "из памяти рации и не меняет. Эта страница пишет таблицу UV380, " +
              "поэтому для DM-32 она закрыта."
            : "У MD-9600 своя таблица калибровки: четыре ступени 5, 10, 25 и 40 Вт " +
              "и другая раскладка в памяти. Эта страница пишет таблицу носимых " +
              "раций, поэтому для MD-9600 она пока закрыта.";

        OtherRadioNote.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
        TxWarning.Visibility = Actions.Visibility = Body.Visibility =
            other ? Visibility.Collapsed : Visibility.Visible;

        if (Session.Current.Radio is null || other)
        {
            StopTx();
            Enable(false);
        }
    }

    private void Enable(bool on)
    {
        Grid.IsEnabled = TxButton.IsEnabled = SaveButton.IsEnabled = CloseButton.IsEnabled =
            OscVhf.IsEnabled = OscUhf.IsEnabled = on;
    }

    /// <summary>
    /// Opens the link, runs one piece of work and disposes the link again. On a caught failure a
    /// reference result comes back as null and a bool result as false, which is why callers test
    /// the result against true. Exceptions other than the four listed are not caught here.
    /// </summary>
    private T? Link<T>(Func<RadioLink, T> work)
    {
        try
        {
            using var link = RadioLink.Open();
            return work(link);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                        or UnauthorizedAccessException
                                        or InvalidOperationException)
        {
            // Whatever happened cost us the link, and the link is the only
            // way to switch this off.
            StopTx();
            Message.Show(window, "Рация не ответила", ex.Message, MessageKind.Warning);
            return default;
        }
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var fresh = Link(link =>
        {
            link.OpenCalibration();
            // Waits 300 ms between opening the calibration menu and reading it back.
            Thread.Sleep(300);
            return link.ReadCalibration();
        });
        // Null means Link has already reported the failure.
        if (fresh is null) return;

        Show(fresh);
        // Show has already set freq and level from the state; Select sends the same cursor
        // position to the radio and repeats the assignment only if the radio confirms.
        Select(fresh.SelectedFrequency, fresh.SelectedLevel);
        window.Status("Меню калибровки открыто на рации");
    }

    internal void Show(CalibrationState s)
    {
        state = s;

        // Column 0 holds the frequency, so the header for level l goes to column l + 1.
        for (var l = 0; l < CalibrationState.Levels; l++)
            Grid.Columns[l + 1].Header = s.LevelName(l);

        rows.Clear();
        for (var f = 0; f < CalibrationState.Frequencies.Length; f++)
            rows.Add(new CalRow(f, s, this));

        Enable(true);
        ShowOsc();

        freq = s.SelectedFrequency;
        level = s.SelectedLevel;
        ShowSelected();
    }

    /// <summary>
    /// A table cell was chosen: the radio's own cursor follows, so whatever
    /// the Up/Down buttons then do is the value on screen.
    /// </summary>
    private void OnCell()
    {
        if (state is null) return;
        if (Grid.CurrentCell.Item is not CalRow row) return;
        // Column 0 is the read-only frequency; power levels start at column 1, hence the minus
        // one below. The place in Columns stays when the user drags a column elsewhere.
        var column = Grid.Columns.IndexOf(Grid.CurrentCell.Column);
        if (column <= 0)
            return;

        Select(row.Index, column - 1);
    }

    /// <summary>
    /// Moves the radio's cursor to frequency f and level l. The local selection, and leaving
    /// oscillator mode, happen only if the radio accepted, so Up/Down keep acting on what the radio
    /// actually has selected.
    /// </summary>
    private void Select(int f, int l)
    {
        if (Link(link => link.SelectCalibration(f, l)) != true) return;

        oscBand = -1;
        freq = f;
        level = l;
        ShowSelected();
    }

    private void ShowSelected()
    {
        if (state is null) return;
        // Oscillator mode takes precedence over the remembered cell until Select resets oscBand to
        // -1.
        if (oscBand >= 0)
        {
            Selected.Text = oscBand == 0 ? "Генератор, 145 МГц" : "Генератор, 435 МГц";
            SelectedValue.Text = $"сдвиг {state.Oscillator[oscBand]}, от −127 до 127";
            return;
        }
        Selected.Text = $"{CalibrationState.FrequencyText(freq)}, {state.LevelName(level)}";
        SelectedValue.Text = $"значение {state.Power[freq, level]}, от 0 до 255";
    }

    private void ShowOsc()
    {
        if (state is null) return;
        OscVhf.Content = $"145 МГц: {state.Oscillator[0]}";
        OscUhf.Content = $"435 МГц: {state.Oscillator[1]}";
    }

    private void OnOsc(object sender, RoutedEventArgs e)
    {
        // Each oscillator button's Tag holds its band as text, 0 or 1; 0 is shown as the 145 MHz
        // oscillator.
        var band = int.Parse((string)((Button)sender).Tag);
        if (Link(link => link.SelectOscillator(band)) != true) return;

        oscBand = band;
        ShowSelected();
    }

    private void OnStep(object sender, RoutedEventArgs e)
    {
        if (state is null) return;

        // Each step button's Tag holds a signed amount as text. Example: a power of 3 stepped by
        // -5 gives -2, which is clamped to 0.
        var step = int.Parse((string)((Button)sender).Tag);
        if (oscBand >= 0)
        {
            // Example: an offset of 125 stepped by +5 gives 130, which is clamped to 127. The
            // value is stored locally only after the radio confirms it.
            var v = (sbyte)Math.Clamp(state.Oscillator[oscBand] + step, -127, 127);
            if (Link(link => link.SetOscillator(oscBand, v)) == true)
            {
                state.Oscillator[oscBand] = v;
                ShowOsc();
            }
        }
        else SetPower(freq, level, Math.Clamp(state.Power[freq, level] + step, 0, 255));

        // Runs even when the radio refused, so the label shows the value still held in the state.
        ShowSelected();
    }

    /// <summary>
    /// Sends one power value and, once it is accepted, stores it and makes that grid row re-read
    /// its cells. Both callers clamp value to 0 to 255 before the byte cast.
    /// </summary>
    internal void SetPower(int f, int l, int value)
    {
        if (state is null) return;
        if (Link(link => link.SetCalibrationPower(f, l, (byte)value)) != true) return;

        state.Power[f, l] = (byte)value;
        rows[f].Changed();
        ShowSelected();
    }

    /// <summary>
    /// Dispatched from CellEditEnding, so it runs after the edit has been committed through the
    /// row's setter. Raising Changed makes the grid re-read the stored values, so a cell whose
    /// write the radio refused shows the old value again.
    /// </summary>
    private void OnEdited(CalRow? row) => row?.Changed();

    // ------------------------------------------------------------ Transmit

    private void OnTx(object sender, RoutedEventArgs e)
    {
        // A second click on the same button stops a running transmission.
        if (transmitting)
        {
            StopTx();
            return;
        }

        if (!Message.Ask(window, "Включить передачу?",
                         "Рация начнёт передавать несущую на выбранной частоте. " +
                         "Антенны быть не должно, только эквивалент нагрузки через " +
                         "ваттметр. Передача выключится сама через 30 секунд.",
                         "Передавать", "Отмена"))
            return;

        // If the hold cannot be sent, nothing is marked as transmitting and the page stays idle.
        if (Link(link => { link.HoldButtons(1); return true; }) != true) return;

        transmitting = true;
        txSince = DateTime.UtcNow;
        keepTx.Start();
        TxText.Text = "Остановить передачу";
        TxButton.Style = (Style)FindResource("DangerButton");

        // Saving and closing wait until transmission stops.
        SaveButton.IsEnabled = CloseButton.IsEnabled = false;
    }

    /// <summary>
    /// Refreshes the transmit hold every second and stops transmission once
    /// it has run for TxLimitSeconds.
    /// </summary>
    private void KeepTransmitting()
    {
        if (!transmitting) return;

        // Checked once per tick, so transmission ends on the first tick after more than 30 seconds
        // have passed.
        if (DateTime.UtcNow - txSince > TimeSpan.FromSeconds(TxLimitSeconds))
        {
            StopTx();
            window.Status("Передача выключена: прошло 30 секунд");
            return;
        }

        // If the hold cannot be refreshed, Link itself calls StopTx and shows the warning.
        Link(link => { link.HoldButtons(1); return true; });
    }

    /// <summary>Safe to call any time, also from Unloaded and Exit.</summary>
    private void StopTx()
    {
        // The timer is stopped even when nothing is transmitting, so no tick follows a stop.
        keepTx.Stop();
        if (!transmitting) return;
        // Cleared before the link is used, so a second call, for example Unloaded followed by
        // Exit, returns at the guard.
        transmitting = false;

        // A link is opened directly instead of through Link, so a failure here neither calls
        // StopTx again nor shows a message; the release is attempted once.
        try
        {
            using var link = RadioLink.Open();
            link.HoldButtons(0);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                        or UnauthorizedAccessException
                                        or InvalidOperationException)
        {
        }

        TxText.Text = "Передача";
        TxButton.ClearValue(FrameworkElement.StyleProperty);
        // Save and Close come back only when a calibration state is loaded.
        SaveButton.IsEnabled = CloseButton.IsEnabled = state is not null;
    }

    // ------------------------------------------------------- save and close

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!Message.Ask(window, "Записать калибровку в рацию?",
                         "Новые значения заменят калибровку в памяти рации. Заводская " +
                         "копия остаётся, её можно вернуть в меню калибровки рации.",
                         "Записать", "Отмена"))
            return;

        if (Link(link => link.SaveCalibration()) == true)
            window.Status("Калибровка записана в рацию");
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Transmission is released before the calibration menu is closed.
        StopTx();
        Link(link => { link.CloseCalibration(); return true; });

        // Local values are dropped even if the radio did not answer the close.
        state = null;
        rows.Clear();
        Enable(false);
        Selected.Text = "Ничего";
        SelectedValue.Text = "";
        window.Status("Меню калибровки закрыто, несохранённое отброшено");
    }
}

/// <summary>One frequency row of the calibration table.</summary>
public sealed class CalRow : System.ComponentModel.INotifyPropertyChanged
{
    private readonly CalibrationState state;
    private readonly CalibrationPage page;

    public CalRow(int index, CalibrationState state, CalibrationPage page)
    {
        Index = index;
        this.state = state;
        this.page = page;
    }

    public int Index { get; }
    public string Frequency => CalibrationState.FrequencyText(Index);

    /// <summary>
    /// Each P property is one level column for this row's frequency: reads come straight from the
    /// shared state, while writes go through the page so the radio is updated first.
    /// </summary>
    public int P0 { get => state.Power[Index, 0]; set => Set(0, value); }
    public int P1 { get => state.Power[Index, 1]; set => Set(1, value); }
    public int P2 { get => state.Power[Index, 2]; set => Set(2, value); }
    public int P3 { get => state.Power[Index, 3]; set => Set(3, value); }

    private void Set(int level, int value)
    {
        // An unchanged value sends nothing to the radio; a typed value such as 300 is clamped to
        // 255 before SetPower.
        if (value == state.Power[Index, level]) return;
        page.SetPower(Index, level, Math.Clamp(value, 0, 255));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises all four level properties, since neither SetPower nor OnEdited says which cell
    /// changed.
    /// </summary>
    public void Changed()
    {
        foreach (var p in new[] { nameof(P0), nameof(P1), nameof(P2), nameof(P3) })
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }
}
