using System.IO.Ports;

namespace Calrivik.Cps.Radio;

/// <summary>
/// Finds the serial port the radio is connected through.
/// </summary>
public static class PortFinder
{
    /// <summary>USB vendor id of the radio.</summary>
    private const string Vid = "1FC9";

    /// <summary>USB product id of the radio.</summary>
    private const string Pid = "0094";

    /// <summary>
    /// USB vendor ids of the serial chips of programming cables, tried in this order.
    /// </summary>
    private static readonly string[] CableVendors = ["067B", "1A86", "0403", "10C4"];

    /// <summary>
    /// Returns the port of a cable with one of the known serial chips, or else the
    /// only USB serial port left on the computer.
    /// </summary>
    public static string? FindDm32Cable()
    {
        // Cable vendors are tried in array order, so when two cables are plugged in, the one whose
        // chip comes earlier in CableVendors is returned.
        foreach (var vendor in CableVendors)
        {
            var port = FindAny(vendor, pid: null);
            if (port is not null)
            {
                return port;
            }
        }
        // Only reached when no known cable chip is found; on Linux this gives null, since the
        // fallback reads the Windows device map.
        return OnlyUsbSerialPort();
    }

    /// <summary>The port to talk to: CALRIVIK_CPS_PORT if it is set, else the radio, else the cable.</summary>
    public static string? Find()
    {
        var forced = Environment.GetEnvironmentVariable("CALRIVIK_CPS_PORT");
        // An empty CALRIVIK_CPS_PORT counts as unset, so the search goes on as if it were absent.
        if (!string.IsNullOrEmpty(forced))
        {
            return forced;
        }

        // The radio's own vendor and product pair wins over any cable; a cable is looked for only
        // when the radio is not found.
        return FindAny(Vid, Pid) ?? FindDm32Cable();
    }

    private static string? FindAny(string vid, string? pid)
    {
        if (OperatingSystem.IsWindows())
        {
            return FindWindows(vid, pid);
        }
        if (OperatingSystem.IsLinux())
        {
            return FindLinux(vid, pid);
        }
        // On any other platform, nothing is found and the caller gets null.
        return null;
    }

    /// <summary>
    /// Looks the device up by its vendor and product ids in the USB and FTDIBUS
    /// enumeration keys and returns its port, if that port is present.
    /// </summary>
    private static string? FindWindows(string vid, string? pid)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // The registry also keeps devices that have been unplugged, so a port is returned only
        // when it is open to the system right now.
        var present = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);

        foreach (var controller in new[] { "USB", "FTDIBUS" })
        {
            using var devices = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\{controller}");
            if (devices is null)
            {
                continue;
            }

            foreach (var deviceKey in devices.GetSubKeyNames())
            {
                // Device keys under FTDIBUS join the ids with '+', not '&'; turning '+' into '&'
                // lets one prefix test cover both controllers.
                var id = deviceKey.Replace('+', '&'); // VID_xxxx&PID_xxxx
                // The trailing '&' keeps a vendor id from matching a longer id that merely starts
                // with the same digits.
                if (!id.StartsWith($"VID_{vid}&", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // With no product id, any device of the vendor matches, which is how cables are
                // found by their serial chip alone.
                if (pid is not null && !id.StartsWith($"VID_{vid}&PID_{pid}", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var instances = devices.OpenSubKey(deviceKey);
                if (instances is null)
                {
                    continue;
                }

                foreach (var instanceKey in instances.GetSubKeyNames())
                {
                    using var parameters = instances.OpenSubKey($@"{instanceKey}\Device Parameters");
                    if (parameters?.GetValue("PortName") is string port && present.Contains(port))
                    {
                        return port;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The one serial port on the computer, if exactly one is left once the built-in
    /// ports, the Bluetooth ports and the radio's own port are set aside.
    /// </summary>
    private static string? OnlyUsbSerialPort()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var map = Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        if (map is null)
        {
            return null;
        }

        // The radio's own port is set aside so that, with the radio and one cable plugged in, the
        // cable is still the only port left.
        var own = FindWindows(Vid, Pid);
        var found = new List<string>();
        foreach (var name in map.GetValueNames())
        {
            // SERIALCOMM value names are the kernel device names, so the built-in UARTs and
            // Bluetooth links can be told apart by name.
            if (name.StartsWith(@"\Device\Serial", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Bth", StringComparison.OrdinalIgnoreCase))
            {
                continue; // the built-in port or a Bluetooth connection
            }
            if (map.GetValue(name) is string port
                && !string.Equals(port, own, StringComparison.OrdinalIgnoreCase))
            {
                found.Add(port);
            }
        }
        // With no port, or with two or more, the choice is unclear, so nothing is returned instead
        // of a guess.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// Walks sysfs for a USB device with the given vendor and product and returns
    /// the tty that sits below its directory.
    /// </summary>
    private static string? FindLinux(string vid, string? pid)
    {
        const string usbRoot = "/sys/bus/usb/devices";
        if (!Directory.Exists(usbRoot))
        {
            return null;
        }

        foreach (var device in Directory.GetDirectories(usbRoot))
        {
            var vidFile = Path.Combine(device, "idVendor");
            var pidFile = Path.Combine(device, "idProduct");
            if (!File.Exists(vidFile) || !File.Exists(pidFile))
            {
                continue;
            }

            // sysfs ends the id files with a newline, and the case of the hex digits can differ,
            // hence the trim and the case-blind compare.
            if (!string.Equals(File.ReadAllText(vidFile).Trim(), vid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (pid is not null && !string.Equals(File.ReadAllText(pidFile).Trim(), pid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The tty node sits several levels below the USB device, in an interface directory, so
            // the search goes through all subdirectories.
            foreach (var tty in Directory.EnumerateDirectories(device, "tty*", SearchOption.AllDirectories))
            {
                // Only a tty*-named directory whose parent is named "tty" is a device node; this
                // skips the "tty" container directory itself.
                if (Path.GetFileName(Path.GetDirectoryName(tty)) == "tty")
                {
                    return "/dev/" + Path.GetFileName(tty);
                }
            }
        }

        return null;
    }
}
