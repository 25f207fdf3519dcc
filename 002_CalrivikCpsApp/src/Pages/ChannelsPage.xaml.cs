using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App.Pages;

/// <summary>Каналы и сети: слева сети, посередине каналы выбранной сети, справа всё о выбранном канале.</summary>
public partial class ChannelsPage : UserControl, IPage
{
    private readonly MainWindow window;
    private readonly ObservableCollection<ChannelRow> rows = new();
    private bool filling;

    public ChannelsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        Grid.ItemsSource = rows;
        // Deferred so the note reads the frequency after the edited cell has been committed.
        Grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Note);
    }

    /// <summary>The selected network; null for the loose entry or when nothing is selected.</summary>
    private Network? Net => (NetworkList.SelectedItem as NetworkItem)?.Model;

    public void Refresh()
    {
        var cp = Session.Current.Codeplug;
        IsEnabled = cp is not null;
        if (cp is null)
        {
            NetworkList.ItemsSource = null;
            rows.Clear();
            return;
        }
        ContactBox.ItemsSource = cp.ContactList.OrderBy(c => c.Index)
            .Select(c => new ContactChoice(c.Index, $"{c.Name} ({c.Number})"))
            .Prepend(new ContactChoice(0, "нет")).ToList();
        TgListBox.ItemsSource = cp.TgListList.OrderBy(l => l.Index)
            .Select(l => new ContactChoice(l.Index, l.Name))
            .Prepend(new ContactChoice(0, "без списка")).ToList();
        PowerBox.ItemsSource = ChannelRow.PowerNames;
        ShowNetworks();
    }

    /// <summary>
    /// Rebuilds the network list, keeping the selected network (or the loose entry) and the
    /// selected channel, or selecting the given channel instead.
    /// </summary>
    private void ShowNetworks(Channel? select = null)
    {
        var cp = Session.Current.Codeplug!;
        var was = NetworkList.SelectedItem as NetworkItem;
        select ??= (Grid.SelectedItem as ChannelRow)?.Model;
        var items = cp.Networks
            .Select(n => new NetworkItem(n.Name, n, n.Channels.Count, (Geometry)FindResource("Icon.Network")))
            .Append(new NetworkItem("Без сети", null, Loose(cp).Count(), (Geometry)FindResource("Icon.Loose")))
            .ToList();
        // The event is held back while the list is replaced, so the channels are filled once.
        filling = true;
        NetworkList.ItemsSource = items;
        // The loose entry is the only one with no model, so it is found again the same way.
        NetworkList.SelectedItem = (was is null ? null : items.FirstOrDefault(i => i.Model == was.Model)) ?? items[0];
        filling = false;
        Lead.Text = $"Каналов {cp.Channels.Count} из {CodeplugData.MaxChannels}, сетей {cp.Networks.Count} из {CodeplugData.MaxNetworks}, " +
                    $"в сети до {CodeplugData.ChannelsPerNetwork} каналов. Рация работает на {ChannelRow.BandsText}.";
        ShowChannels(select);
    }

    /// <summary>Channels that no network lists.</summary>
    private static IEnumerable<Channel> Loose(CodeplugData cp)
        => cp.Channels.Where(c => cp.Networks.All(n => !n.Channels.Contains(c.Number)));

    private void ShowChannels(Channel? select)
    {
        rows.Clear();
        if (Session.Current.Codeplug is not { } cp) return;
        // A network shows its channels in its own order; numbers with no channel are skipped.
        var channels = Net is { } net
            ? net.Channels.Select(n => cp.Channels.FirstOrDefault(c => c.Number == n)).OfType<Channel>()
            : Loose(cp);
        foreach (var c in channels) rows.Add(new ChannelRow(c));
        Grid.SelectedItem = rows.FirstOrDefault(r => r.Model == select);
        if (Grid.SelectedItem is not null) Grid.ScrollIntoView(Grid.SelectedItem);
        FillPicker();
    }

    /// <summary>The channels that the selected network does not list yet.</summary>
    private void FillPicker()
    {
        var cp = Session.Current.Codeplug!;
        Picker.IsEnabled = Net is not null;
        PickBox.ItemsSource = Net is { } net
            ? cp.Channels.Where(c => !net.Channels.Contains(c.Number))
                .Select(c => new ChannelRow(c)).Select(r => new PickLine(r, $"{r.Number}. {r.Name}")).ToList()
            : null;
    }

    private void OnNetworkSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!filling) ShowChannels(null);
    }

    private void OnChannelSelected(object sender, SelectionChangedEventArgs e)
    {
        var row = Grid.SelectedItem as ChannelRow;
        Side.DataContext = row;
        Side.IsEnabled = row is not null;
        ShowMemberships(row);
        Note();
    }

    private void ShowMemberships(ChannelRow? row)
    {
        // The page is rebuilt later, not inside the tick, so the ticked box is not replaced under
        // the click.
        Memberships.ItemsSource = row is null || Session.Current.Codeplug is not { } cp ? null
            : cp.Networks.Select(n => new MembershipItem(n, row.Number, () => Dispatcher.BeginInvoke(() => ShowNetworks()))).ToList();
    }

    // The binding has already set RxOnly when the box is clicked.
    private void OnRxOnly(object sender, RoutedEventArgs e) => Note();

    /// <summary>Where the selected channel may transmit: the radio's factory range and the amateur bands.</summary>
    private void Note()
    {
        TxNote.Text = Grid.SelectedItem is not ChannelRow { Model: { RxOnly: false } c } ? ""
            : !ChannelRow.TxFactory(c.TxFreq)
                ? "Передача вне заводского диапазона рации, 136-174 и 400-480 МГц: мощность и чистота сигнала не обещаны."
            : !ChannelRow.TxAmateur(c.TxFreq)
                ? "Передача вне любительских диапазонов 144-146 и 430-440 МГц: нужно разрешение на эту частоту."
            : "";
    }

    // ----- channels -----

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp) return;
        if (Net is { Channels.Count: >= CodeplugData.ChannelsPerNetwork })
        {
            Message.Show(window, "Сеть заполнена", $"В сети до {CodeplugData.ChannelsPerNetwork} каналов. Выберите другую сеть или «Без сети».", MessageKind.Warning);
            return;
        }
        // FirstOrDefault gives 0 only when every number from 1 to 1024 is taken.
        var number = Enumerable.Range(1, CodeplugData.MaxChannels).FirstOrDefault(n => cp.Channels.All(c => c.Number != n));
        if (number == 0)
        {
            Message.Show(window, "Места нет", $"В рации до {CodeplugData.MaxChannels} каналов.", MessageKind.Warning);
            return;
        }
        var channel = new Channel { Number = number, Name = "Новый канал", Mode = ChannelMode.Fm, RxFreq = 14_550_000, TxFreq = 14_550_000, Wide = true };
        cp.Channels.Add(channel);
        // New numbers can fill gaps, so the list is kept in number order.
        cp.Channels.Sort((a, b) => a.Number.CompareTo(b.Number));
        Net?.Channels.Add(number);
        ShowNetworks(channel);
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var cp = Session.Current.Codeplug;
        // Copied first, because removing rows changes the grid's selection.
        var chosen = Grid.SelectedItems.Cast<ChannelRow>().ToList();
        if (cp is null || chosen.Count == 0 || !Message.Ask(window, $"Удалить каналов: {chosen.Count}?",
                "Каналы уйдут из кодплага и из всех сетей.", "Удалить"))
            return;
        foreach (var row in chosen)
        {
            cp.Channels.Remove(row.Model);
            foreach (var net in cp.Networks) net.Channels.RemoveAll(n => n == row.Number);
        }
        ShowNetworks();
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (Net is not { } net || PickBox.SelectedItem is not PickLine line) return;
        if (net.Channels.Count >= CodeplugData.ChannelsPerNetwork)
        {
            Message.Show(window, "Сеть заполнена", $"В сети до {CodeplugData.ChannelsPerNetwork} каналов.", MessageKind.Warning);
            return;
        }
        net.Channels.Add(line.Row.Number);
        ShowNetworks(line.Row.Model);
    }

    private void OnSimplex(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp) return;
        var (net, added) = FmSimplex.AddTo(cp);
        // A null network means the 68 networks are all taken.
        if (net is null)
        {
            Message.Show(window, "Места нет", $"В рации до {CodeplugData.MaxNetworks} сетей.", MessageKind.Warning);
            return;
        }
        ShowNetworks();
        Select(net);
        window.Status($"Сеть «{FmSimplex.NetworkName}»: новых каналов {added}");
    }

    /// <summary>
    /// Numbers follow the order of the networks, the channels without a network come last in their
    /// old order; the networks keep their lists.
    /// </summary>
    private void OnRenumber(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp) return;
        // Places are taken from the old numbers before Renumber changes them.
        var place = cp.Networks.SelectMany(n => n.Channels).Distinct()
            .Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);
        cp.Renumber((a, b) => place.GetValueOrDefault(a.Number, int.MaxValue).CompareTo(place.GetValueOrDefault(b.Number, int.MaxValue)));
        cp.Channels.Sort((a, b) => a.Number.CompareTo(b.Number));
        // The shown order does not change, only the numbers do.
        foreach (var row in rows) row.NumberChanged();
        // The ticks hold the channel's number, which has just changed.
        ShowMemberships(Grid.SelectedItem as ChannelRow);
        FillPicker();
        window.Status("Каналы перенумерованы по порядку сетей");
    }

    // ----- networks -----

    private void Select(Network net)
        => NetworkList.SelectedItem = NetworkList.Items.Cast<NetworkItem>().First(i => i.Model == net);

    private void OnAddNetwork(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp) return;
        if (cp.Networks.Count >= CodeplugData.MaxNetworks)
        {
            Message.Show(window, "Места нет", $"В рации до {CodeplugData.MaxNetworks} сетей.", MessageKind.Warning);
            return;
        }
        var name = Message.AskText(window, "Новая сеть", "Название сети, до 16 знаков.", "Добавить")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Index -1: the network gets the first free slot when the codeplug is written.
        var net = new Network { Index = -1, Name = name };
        cp.Networks.Add(net);
        ShowNetworks();
        Select(net);
    }

    private void OnDeleteNetwork(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp || Net is not { } net) return;
        // An empty network is deleted without asking.
        if (net.Channels.Count > 0 && !Message.Ask(window, $"Удалить сеть «{net.Name}»?",
                "Каналы останутся в кодплаге, пропадёт только сеть.", "Удалить"))
            return;
        cp.Networks.Remove(net);
        ShowNetworks();
    }

    private void OnSort(object sender, RoutedEventArgs e)
    {
        if (Session.Current.Codeplug is not { } cp || Net is not { } net) return;
        cp.SortNetwork(net, (a, b) => a.RxFreq.CompareTo(b.RxFreq));
        ShowChannels((Grid.SelectedItem as ChannelRow)?.Model);
    }

    private void OnLogo(object sender, RoutedEventArgs e)
    {
        if (Net is not { } net) return;
        var dialog = new OpenFileDialog { Filter = "Картинки (*.png;*.jpg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Все файлы|*.*" };
        if (dialog.ShowDialog(window) != true) return;
        try { net.Logo = LogoPicture.FromFile(dialog.FileName); }
        catch (Exception ex)
        {
            Message.Show(window, "Картинка не открылась", ex.Message, MessageKind.Warning);
            return;
        }
        ShowNetworks();
        // Older firmware takes the small format, each 2x2 block averaged into one dot.
        if (Session.Current.Radio?.Version is { } version && !NetworkLogos.TakesLarge(version))
            window.Status($"Волна в рации покажет логотип 16 на 16 точек, 32 на 32 - с версии {NetworkLogos.FirstLargeFirmware}");
    }

    private void OnNoLogo(object sender, RoutedEventArgs e)
    {
        if (Net is not { } net) return;
        net.Logo = null;
        ShowNetworks();
    }
}
