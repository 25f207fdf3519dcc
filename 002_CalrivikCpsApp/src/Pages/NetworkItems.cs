using System.Windows;
using System.Windows.Controls;
using Calrivik.Cps.Codeplug;

namespace Calrivik.Cps.App.Pages;

/// <summary>One row of the network list: which network, and how many
/// channels carry it.</summary>
public sealed class NetworkItem
{
    public NetworkItem(string name, Network? model, int count, System.Windows.Media.Geometry icon) =>
        (Name, Model, Count, Icon, Logo) = (name, model, count, icon, model?.Logo is not null ? LogoPicture.ToBitmap(model.Logo) : null);

    public string Name { get; }
    public Network? Model { get; }
    public int Count { get; }

    public System.Windows.Media.Geometry Icon { get; }

    public System.Windows.Media.Imaging.BitmapSource? Logo { get; }
    public bool HasNoLogo => Logo is null;

    /// <summary>
    /// A loose entry is recognised by having no network model and the fixed display name together.
    /// </summary>
    public bool IsLoose => Model is null && Name is "Без сети";

    public override string ToString() => $"{Name}, каналов {Count}";
}

/// <summary>
/// One network in a channel's membership list: ticking it adds the channel
/// to that network, unticking removes it.
/// </summary>
public sealed class MembershipItem : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Network network;
    private readonly int channel;
    private readonly Action changed;

    public MembershipItem(Network network, int channel, Action changed) =>
        (this.network, this.channel, this.changed) = (network, channel, changed);

    public string Name => network.Name;
    public bool IsMember
    {
        get => network.Channels.Contains(channel);
        set
        {
            // The member list holds up to 80 lines.
            if (value == IsMember || (value && network.Channels.Count >= CodeplugData.ChannelsPerNetwork))
            {
                Changed(nameof(IsMember));
                return;
            }
            if (value) network.Channels.Add(channel);
            else network.Channels.Remove(channel);
            Changed(nameof(IsMember));
            // The owner callback runs only when membership really changed, never on a refused or
            // repeated tick.
            changed();
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
