/*
 * Drives the real Updater against the WinSparkle stand-in, with a feed folder for each test. The
 * library's state is one for each process, so the tests stay in one class and run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Bounds each wait for a callback that the library fires from its own thread, so a check that
    /// never finishes fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The random parent folder keeps tests apart; Dispose deletes that parent, which also removes
    /// the feed, the installers and their .args files.
    /// </summary>
    private readonly string updates = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "updates");
    /// <summary>
    /// These events let the test thread wait for, or check, the callbacks that run on the library's
    /// thread.
    /// </summary>
    private readonly ManualResetEventSlim prepared = new ManualResetEventSlim(),
        closed = new ManualResetEventSlim(),
        cancelled = new ManualResetEventSlim();
    /// <summary>
    /// Returned by the second callback; RefusedInstallerCancels sets it to false for its third
    /// case.
    /// </summary>
    private bool ready = true;

    public UpdaterTests()
    {
        Directory.CreateDirectory(updates);
        // xUnit builds a new instance for each test, so this variable is set again before every
        // test makes its Updater.
        Environment.SetEnvironmentVariable("WINSPARKLE_DOWNLOADS", Path.GetDirectoryName(updates));
    }

    public void Dispose()
    {
        Directory.Delete(Path.GetDirectoryName(updates), true);
    }

    private Updater Make()
    {
        // The four callbacks are in the same order as Program's: agree to prepare, report
        // readiness, then close or cancel.
        return new Updater(
            () =>
            {
                prepared.Set();
                return true;
            },
            () => ready,
            closed.Set,
            cancelled.Set
        );
    }

    // Writes a feed of these versions and, when present, an installer for each that records its
    // arguments.
    private Updater Offer(string extension, bool present, params string[] versions)
    {
        var items = "";
        foreach (var version in versions)
        {
            // For ".exe" and "1.1.0" this gives StockOutboxSetup-1.1.0.exe, the name whose .args
            // file the first test reads.
            var name = "StockOutboxSetup-" + version + extension;
            items += "<item><enclosure sparkle:version=\"" + version +
                "\" url=\"https://downloads.example/updates/" + name + "\"/></item>\n";
            if (present)
            {
                // The script writes its arguments to its own path plus ".args".
                File.WriteAllText(Path.Combine(updates, name), "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
                // Marking the script executable with chmod needs a Unix-like system.
                Process.Start("chmod", "+x " + Path.Combine(updates, name)).WaitForExit();
            }
        }
        File.WriteAllText(Path.Combine(updates, "windows-x64.xml"), "<rss><channel>\n" + items + "</channel></rss>");
        return Make();
    }

    [Fact]
    public void CheckRunsTheNewestInstallerAndCloses()
    {
        var args = Path.Combine(updates, "StockOutboxSetup-1.1.0.exe.args");
        // Only 1.1.0 is newer than CurrentVersion 1.0.0, so that is the installer expected to run.
        using (var updater = Offer(".exe", true, "0.9.0", "1.1.0", Program.CurrentVersion))
        {
            updater.Check("en");
            // Waiting inside the using block keeps Dispose from running before the close callback
            // fires.
            Assert.True(closed.Wait(Timeout));
        }
        Assert.True(prepared.IsSet);
        Assert.False(cancelled.IsSet);
        // The installer can still be writing after the close callback, so this polls until the
        // file has content.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args) != "", Timeout));
        // Trim drops the newline that echo adds.
        Assert.Equal("/STOCKOUTBOXUPDATE", File.ReadAllText(args).Trim());
    }

    [Fact]
    public void CheckAtLaunchWithNothingNewerCallsNothing()
    {
        using (var updater = Offer(".exe", true, "0.9.0", Program.CurrentVersion))
            updater.CheckAtLaunch("en");
        Assert.False(prepared.IsSet || closed.IsSet || cancelled.IsSet);
    }

    [Theory]
    [InlineData(".exe", false, true)]
    [InlineData(".msi", true, true)]
    [InlineData(".exe", true, false)]
    public void RefusedInstallerCancels(string extension, bool present, bool stillReady)
    {
        ready = stillReady;
        using (var updater = Offer(extension, present, "1.1.0"))
        {
            updater.Check("en");
            Assert.True(cancelled.Wait(Timeout));
        }
        Assert.False(closed.IsSet);
        Assert.Empty(Directory.GetFiles(updates, "*.args"));
    }

    [Theory]
    [InlineData("c2hvcnQ=", typeof(InvalidOperationException))]
    [InlineData("not Base64!", typeof(FormatException))]
    public void StartRefusesABadKey(string key, Type error)
    {
        // The key file sits beside the test binaries, and the finally block puts the shipped key
        // back for the tests that follow.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-public-key.txt");
        var shipped = File.ReadAllText(file);
        try
        {
            File.WriteAllText(file, key);
            var updater = Make();
            Assert.Throws(error, () => updater.Start("en"));
            updater.Dispose();
        }
        finally
        {
            File.WriteAllText(file, shipped);
        }
    }
}
