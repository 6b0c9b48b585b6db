/*
 * Checks the diagnostics log: Tail when nothing exists yet, the order and line flattening of Info
 * and Record entries, and that writers on many threads lose no line.
 */
namespace GarriNex.SecurePlayer.Tests;

public class StartupDiagnosticsTests
{
    [Fact]
    public void TailGivesTheLastInfoAndRecordLinesInOrder()
    {
        // Deleting the folder makes Tail start from no log, whatever earlier tests wrote.
        if (Directory.Exists(StartupDiagnostics.Folder)) Directory.Delete(StartupDiagnostics.Folder, recursive: true);
        Assert.Empty(StartupDiagnostics.Tail(25));

        StartupDiagnostics.Info("start", "v1.0.0");
        StartupDiagnostics.Info("render", "gpu-tier2");
        StartupDiagnostics.Record("protocol", new IOException("first line\nsecond line"));

        var tail = StartupDiagnostics.Tail(2);
        Assert.Equal(2, tail.Length);
        Assert.Contains("[render] gpu-tier2", tail[0]);
        // The newline in the exception message becomes a space, so the entry stays on one line.
        Assert.Contains("[protocol] System.IO.IOException 0x80131620 first line second line", tail[1]);
    }

    [Fact]
    public void LinesWrittenFromSeveralThreadsAreAllKept()
    {
        Parallel.For(0, 200, i => StartupDiagnostics.Info("activation-listener", "line " + i));

        var tail = StartupDiagnostics.Tail(200);
        Assert.Equal(200, tail.Count(line => line.Contains("[activation-listener] line ")));
    }
}
