/*
 * Starts DianlingLauncher.exe under mono in a temporary folder whose name holds a space, with an
 * optional PowerShell script and batch file beside it. Each test then waits for a marker file or
 * for an error window, which it closes with the Return key.
 */
using System.Diagnostics;
using Xunit;
using static BagSizeTests;

public class LauncherTests
{
    const string Bat = "#!/bin/sh\ntouch bat.txt\n";
    readonly string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "dian ling");

    Process Start(string script, string bat, bool stubs = true)
    {
        Directory.CreateDirectory(dir);
        File.Copy(Bin("DianlingLauncher.exe"), Path.Combine(dir, "DianlingLauncher.exe"));
        if (script != null) File.WriteAllText(Path.Combine(dir, "start-dianling.ps1"), script);
        if (bat != null)
        {
            File.WriteAllText(Path.Combine(dir, "启动点灵.bat"), bat);
            // Mode rwxr-xr-x, so the shell script written as the batch file can be run directly.
            File.SetUnixFileMode(Path.Combine(dir, "启动点灵.bat"), (UnixFileMode)0b111_101_101);
        }
        var psi = new ProcessStartInfo("mono", $"\"{dir}/DianlingLauncher.exe\"");
        // Puts the stubs folder first on PATH, so the commands it holds are found before any
        // installed ones.
        if (stubs) psi.Environment["PATH"] = Path.GetFullPath(Bin("../../../../stubs")) + ":" + psi.Environment["PATH"];
        return Process.Start(psi)!;
    }

    void WaitFor(string file)
    {
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(dir, file)); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(dir, file)));
    }

    static void CloseDialog(Process launcher)
    {
        // Polls the X window tree for up to 30 seconds for a window with that title.
        for (int i = 0; i < 300 && !Run("xwininfo", "-root", "-tree").Output.Contains("\"点灵\""); i++) Thread.Sleep(100);
        Thread.Sleep(1000);
        Assert.Contains("\"点灵\"", Run("xwininfo", "-root", "-tree").Output);
        Assert.False(launcher.HasExited);
        Run("xdotool", "key", "Return");
        Assert.True(launcher.WaitForExit(10000));
    }

    [Fact]
    public void ScriptRunsInItsFolderBeforeBatchFile()
    {
        Start("Set-Content ps1.txt done", Bat);
        WaitFor("ps1.txt");
        Assert.False(File.Exists(Path.Combine(dir, "bat.txt")));
    }

    [Fact]
    public void BatchFileRunsInItsFolder()
    {
        Start(null, Bat);
        WaitFor("bat.txt");
    }

    [Fact]
    public void MissingScriptsShowErrorDialog() => CloseDialog(Start(null, null));

    [Fact]
    public void FailedStartShowsErrorDialog()
    {
        // Without the stubs folder on PATH, the test expects starting the script to fail, so the
        // dialog must appear and ps1.txt must never be created.
        var launcher = Start("Set-Content ps1.txt done", null, stubs: false);
        CloseDialog(launcher);
        Assert.False(File.Exists(Path.Combine(dir, "ps1.txt")));
    }
}
