/*
 * Runs the app's exe under mono with a report option and a temporary file path, then checks the
 * JSON the exe writes there. The guard test also passes the exit-guard scripts from that report to
 * node. Run serves both uses and fails the test on a timeout or a non-zero exit.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace Program.Tests;

// SeldaVan.App is tested as it runs: its exe under mono.
public class SeldaVanAppTests
{
    /// <summary>
    /// The exe's path comes from an assembly metadata entry on the test assembly; Single throws if
    /// that entry is missing or repeated.
    /// </summary>
    static readonly string Exe = typeof(SeldaVanAppTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SeldaVanApp").Value!;

    static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard output is drained asynchronously during the wait, so a child that writes a lot
        // does not stall on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), file + " did not exit");
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return output.Result;
    }

    static JsonElement Report(string option)
    {
        // GetTempFileName creates an empty file, and its path is passed to the exe to write the
        // report into.
        var report = Path.GetTempFileName();
        Run("mono", Exe, option, report);
        return JsonDocument.Parse(File.ReadAllText(report)).RootElement;
    }

    [Fact]
    public void SelfTestReportsTheGuardChecksAndScripts()
    {
        var report = Report("--self-test");
        Assert.True(report.GetProperty("ok").GetBoolean());
        Assert.Equal("seldavan_site", report.GetProperty("app").GetString());
        var checks = report.GetProperty("checks").EnumerateArray().ToList();
        Assert.NotEmpty(checks);
        Assert.All(checks, c => Assert.True(c.GetProperty("passed").GetBoolean()));
        var guard = report.GetProperty("exitGuard");
        Assert.Contains("__seldavanLeaveTest", guard.GetProperty("begin").GetString());
        Assert.Contains("__seldavanLeaveTest", guard.GetProperty("read").GetString());
        Assert.Contains("__seldavanLeaveTest", guard.GetProperty("cleanup").GetString());
    }

    [Fact]
    public void InspectReportsTheAppOfAppJson()
    {
        var report = Report("--inspect");
        Assert.Equal("seldavan_site", report.GetProperty("id").GetString());
        Assert.Equal("SeldaVan", report.GetProperty("name").GetString());
        Assert.Equal("/", report.GetProperty("route").GetString());
        Assert.Equal("SeldaVan.App.seldavan_site", report.GetProperty("aumid").GetString());
    }

    // The guard's scripts, run in node against a page whose confirmLeave hook answers as given.
    [Theory]
    [InlineData("", "false", "true")]
    [InlineData("()=>false", "true", "false")]
    [InlineData("()=>Promise.resolve(true)", "true", "true")]
    [InlineData("()=>Promise.reject(new Error('x'))", "true", "false")]
    public void GuardBeginAndReadMeanWhatThePageAnswered(string hook, string begin, string read)
    {
        var guard = Report("--self-test").GetProperty("exitGuard");
        // The script stands globalThis in for the window and installs the page hook only when one
        // is given. It evaluates begin and reads the guard at once. After 10 ms it reads again,
        // runs cleanup and prints the four values as a JSON array.
        var script = "const window=globalThis;" + (hook.Length > 0 ? $"window.SeldaVanNavigation={{confirmLeave:{hook}}};" : "") +
            $"const begin={guard.GetProperty("begin").GetString()};const waiting={guard.GetProperty("read").GetString()};" +
            $"setTimeout(()=>{{const read={guard.GetProperty("read").GetString()};{guard.GetProperty("cleanup").GetString()}" +
            "console.log(JSON.stringify([begin,begin?waiting:null,read,'__seldavanLeaveTest' in window]));},10);";
        // The immediate read is expected to be null in every row: when begin is false the script
        // prints null itself, and otherwise the guard has no answer yet. The final false shows
        // that cleanup removed the key. For example, a rejecting hook prints
        // [true,null,false,false].
        Assert.Equal($"[{begin},null,{read},false]", Run("node", "-e", script).Trim());
    }
}
