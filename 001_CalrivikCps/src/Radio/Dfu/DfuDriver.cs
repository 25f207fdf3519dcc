using System.Diagnostics;
using Microsoft.Win32;

namespace Calrivik.Cps.Radio.Dfu;

/// <summary>
/// The Windows driver of the radio's DFU bootloader - WinUSB for the bootloader's
/// PID 0xDF11.
///
/// The inf is catalogued and signed at installation with a self-signed certificate
/// made for this driver, and the certificate is put into the machine's Root and
/// TrustedPublisher stores, replacing the one of an earlier installation.
/// </summary>
public static class DfuDriver
{
    /// <summary>The DFU interface's device interface class - the key the driver is bound by.</summary>
    public const string InterfaceGuid = "{d97f44ba-85f6-4c6c-9818-0051a078e27c}";

    /// <summary>The certificate's subject - how the driver's own certificates are told apart from the machine's others.</summary>
    private const string Subject = "CN=Calrivik CPS radio bootloader driver";

    /// <summary>The driver's inf, as WinUSB takes the DFU interface.</summary>
    private const string Inf = """
        [Version]
        Signature = "$Windows NT$"
        Class = USBDevice
        ClassGuid = {88BAE032-5A81-49f0-BC3D-A4FF138216D6}
        Provider = %Provider%
        CatalogFile = calrivik_dfu.cat
        DriverVer = 11/14/2026,1.0.0.0

        [Manufacturer]
        %Provider% = Radios, NTamd64, NTarm64

        [Radios.NTamd64]
        %Bootloader% = Bootloader_Install, USB\VID_0483&PID_DF11

        [Radios.NTarm64]
        %Bootloader% = Bootloader_Install, USB\VID_0483&PID_DF11

        [Bootloader_Install]
        Include = winusb.inf
        Needs = WINUSB.NT

        [Bootloader_Install.Services]
        Include = winusb.inf
        Needs = WINUSB.NT.Services

        [Bootloader_Install.HW]
        AddReg = Bootloader_AddReg

        [Bootloader_AddReg]
        HKR,,DeviceInterfaceGUIDs,0x10000,"{GUID}"

        [Strings]
        Provider = "Calrivik"
        Bootloader = "Radio bootloader (Calrivik)"
        """;

    /// <summary>The script that catalogues and signs the inf, trusts the certificate and installs the driver.</summary>
    private const string Script = """
        $ErrorActionPreference = "Stop"
        $dir = $PSScriptRoot
        New-FileCatalog -Path "$dir\calrivik_dfu.inf" -CatalogFilePath "$dir\calrivik_dfu.cat" -CatalogVersion 2 | Out-Null
        foreach ($store in "Root", "TrustedPublisher") {
            # earlier installs of this driver leave their certificate: one is enough
            Get-ChildItem "Cert:\LocalMachine\$store" | Where-Object { $_.Subject -like "CN=*Calrivik CPS*" } | Remove-Item
        }
        $cert = New-SelfSignedCertificate -Type CodeSigningCert -Subject "{SUBJECT}" -CertStoreLocation Cert:\CurrentUser\My -NotAfter (Get-Date).AddYears(30)
        try {
            Set-AuthenticodeSignature -FilePath "$dir\calrivik_dfu.cat" -Certificate $cert -HashAlgorithm SHA256 | Out-Null
            Export-Certificate -Cert $cert -FilePath "$dir\calrivik.cer" | Out-Null
            Import-Certificate -FilePath "$dir\calrivik.cer" -CertStoreLocation Cert:\LocalMachine\Root | Out-Null
            Import-Certificate -FilePath "$dir\calrivik.cer" -CertStoreLocation Cert:\LocalMachine\TrustedPublisher | Out-Null
        } finally {
            Remove-Item "Cert:\CurrentUser\My\$($cert.Thumbprint)" -DeleteKey
        }
        # the package of an earlier install goes, otherwise every install leaves one more copy in the driver store
        Get-WindowsDriver -Online | Where-Object { $_.OriginalFileName -like "*\calrivik_dfu.inf" } | ForEach-Object { pnputil /delete-driver $_.Driver /uninstall /force | Out-Null }
        pnputil /add-driver "$dir\calrivik_dfu.inf" /install | Out-Null
        exit $LASTEXITCODE
        """;

    /// <summary>
    /// Whether the bootloader has ever presented itself to this computer.
    /// </summary>
    public static bool BootloaderSeen()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // Windows keeps the Enum key after the device is unplugged, so this tells only that the
        // bootloader has been connected at some time, not that it is connected now.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0483&PID_DF11");
        return key is not null;
    }

    /// <summary>Installs the driver. Returns whether it was installed, also when a restart is needed.</summary>
    public static bool Install(bool elevate)
    {
        // A random folder per run keeps two installs from writing over each other's files.
        var dir = Path.Combine(Path.GetTempPath(), $"CalrivikCPS-driver-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(dir);
        try
        {
            // The literal's lines end in "\n" only; the inf is written with CRLF line endings.
            File.WriteAllText(Path.Combine(dir, "calrivik_dfu.inf"), Inf.Replace("{GUID}", InterfaceGuid).Replace("\n", "\r\n"));
            File.WriteAllText(Path.Combine(dir, "install.ps1"), Script.Replace("{SUBJECT}", Subject));
            // Bypass is needed because the script is written to a temporary folder and run
            // unsigned, which the machine's execution policy could otherwise block.
            var start = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(dir, "install.ps1")}\"")
            {
                UseShellExecute = elevate,
                Verb = elevate ? "runas" : "",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(start);
            if (proc is null)
            {
                return false;
            }
            proc.WaitForExit();
            // pnputil's exit code becomes the script's: 0 means installed, and 3010 means
            // installed with a restart pending, so both count as success.
            return proc.ExitCode is 0 or 3010;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Refusing the UAC prompt makes Process.Start throw Win32Exception, which is reported
            // as not installed.
            return false; // the elevation was refused
        }
        finally
        {
            // The folder is deleted only after WaitForExit, because the script reads the inf and
            // writes the catalogue and certificate there.
            Directory.Delete(dir, true);
        }
    }
}
