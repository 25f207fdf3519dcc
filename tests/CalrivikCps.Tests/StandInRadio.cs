/*
 * Runs a command behind a pseudo-terminal that socat links at a unique temp path. Tests open Port
 * as the radio's serial line, and Dispose kills socat with its child and removes the link.
 */
using System.Diagnostics;

namespace Calrivik.Cps.Tests;

/// <summary>
/// Рация-заменитель за псевдотерминалом, запущенная через socat так же, как в README; Dispose её
/// останавливает.
/// </summary>
sealed class StandInRadio : IDisposable
{
    /// <summary>
    /// FindRoot walks up from the output directory until it finds CalrivikCps.slnx, so relative
    /// stub paths resolve from the repository root.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private readonly Process socat;

    public string Port { get; } = Path.Combine(Path.GetTempPath(), "calrivik-radio-" + Guid.NewGuid().ToString("N"));

    /// <summary>Команда, которой README запускает stubs/RadioStub.</summary>
    public static string Stub(string args) => "dotnet stubs/RadioStub/bin/Debug/net10.0/RadioStub.dll " + args;

    public StandInRadio(string exec)
    {
        var start = new ProcessStartInfo("socat") { WorkingDirectory = Root };
        // raw and echo=0 pass bytes through unchanged and without echo.
        start.ArgumentList.Add($"PTY,link={Port},raw,echo=0");
        start.ArgumentList.Add("EXEC:" + exec);
        socat = Process.Start(start)!;
        // Waits up to 100 × 50 ms = 5 s for the link to appear, and then continues either way.
        for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        // Killing the whole tree also stops the command that socat started.
        socat.Kill(entireProcessTree: true);
        socat.WaitForExit();
        File.Delete(Port);
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "CalrivikCps.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
