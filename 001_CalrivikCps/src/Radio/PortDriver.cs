using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Calrivik.Cps.Radio;

/// <summary>
/// The Windows driver of the radio's COM port. Zadig and other programs put WinUSB or libusb
/// on the radio, and then it has no COM port for any CPS.
/// </summary>
public static class PortDriver
{
    /// <summary>The radio's USB ids, as in PortFinder.</summary>
    private const string Radio = "VID_1FC9&PID_0094";

    /// <summary>Drivers that belong on the radio: the USB serial port and the composite parent.</summary>
    private static readonly string[] Own = ["usbser", "usbccgp"];

    /// <summary>
    /// Removes the foreign driver's package and the device, then has Windows find the radio again,
    /// which gives it the standard USB serial driver.
    /// </summary>
    private const string Script = """
        $ErrorActionPreference = "Stop"
        foreach ($device in Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like "USB\VID_1FC9&PID_0094*" }) {
            $inf = (Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName DEVPKEY_Device_DriverInfPath).Data
            # a package left in the driver store would be put on the radio again
            if ($inf -like "oem*.inf") { pnputil /delete-driver $inf /uninstall /force | Out-Null }
            pnputil /remove-device $device.InstanceId | Out-Null
        }
        pnputil /scan-devices | Out-Null
        exit 0
        """;

    /// <summary>The foreign driver on the connected radio, or null.</summary>
    public static string? WrongDriver()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        foreach (var device in usb?.GetSubKeyNames() ?? [])
        {
            if (!device.StartsWith(Radio, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            using var instances = usb!.OpenSubKey(device);
            foreach (var instance in instances?.GetSubKeyNames() ?? [])
            {
                using var key = instances!.OpenSubKey(instance);
                if (key?.GetValue("Service") is not string service
                    || Own.Contains(service, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Enum keeps unplugged devices too; the service's own Enum key lists only those present now.
                using var present = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}\Enum");
                var id = $@"USB\{device}\{instance}";
                foreach (var name in present?.GetValueNames() ?? [])
                {
                    if (id.Equals(present!.GetValue(name) as string, StringComparison.OrdinalIgnoreCase))
                    {
                        return service;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Gives the port back to the standard driver, asking for elevation. Returns whether it was done.</summary>
    public static bool Restore()
    {
        var start = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(Script))}")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var proc = Process.Start(start);
            if (proc is null)
            {
                return false;
            }
            proc.WaitForExit();
            return proc.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // the elevation was refused
        }
    }
}
