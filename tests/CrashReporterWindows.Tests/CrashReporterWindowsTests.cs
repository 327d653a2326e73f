/*
 * Tests for CrashReporterWindows that write fake crash entries to a private Mono event log and
 * check which entries reach the crash log. NewEventLog must run first in each test so that entries
 * from other tests stay out of the log. Crash passes the exe name, the version and the message as
 * the entry's replacement strings. The tests expect only "Application Error" entries for
 * Vintagestory.exe, matched in any case or by its message, with a matching version. They expect at
 * most the three newest, newest first, and null when none match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Eto.Forms;
using VSCrashReporter;
using Xunit;

public class CrashReporterWindowsTests
{
    // Points Mono's event log at a new, empty folder.
    static void NewEventLog()
    {
        // A random name gives each test an empty log, so counts such as "the latest 3" are not
        // raised by earlier tests.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Directory.CreateDirectory(folder).FullName);
    }

    static void Crash(string source, params object[] replacementStrings)
    {
        // The source is what the filter checks first; the replacement strings become the entry's
        // text.
        EventLog.WriteEvent(source, new EventInstance(1000, 100, EventLogEntryType.Error), replacementStrings);
    }

    [Fact]
    public void MainShowsTheCrashLogWithTheGamesCrashesAddedFromTheEventLog()
    {
        NewEventLog();
        Crash("Application Error", "Vintagestory.exe", "1.22.2.7", "game crash");
        Crash("Application Error", "Other.exe", "1.22.2.7", "other crash");
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "crash file text");
        string shown = null;
        // Main blocks in Application.Run on this thread, so the window is polled from a second
        // thread.
        new Thread(() =>
        {
            // 200 tries of 100 ms give about 20 seconds for the event log text to appear before
            // giving up.
            for (var i = 0; i < 200 && (shown == null || !shown.Contains("Event Log")); i++)
            {
                Thread.Sleep(100);
                // Control text is read inside Invoke, on the UI thread.
                if (CrashReporter.Instance != null)
                    Application.Instance.Invoke(() => shown = ((TextArea)CrashReporter.Instance.Content).Text);
            }
            // Quitting is what lets Main return, so the asserts run even if the text never
            // appeared.
            Application.Instance.Invoke(Application.Instance.Quit);
        }).Start();

        CrashReporterWindows.Main(new[] { file });

        Assert.StartsWith("crash file text\nEvent Log entries for Vintagestory.exe, the latest 1", shown);
        Assert.Contains("game crash", shown);
        Assert.DoesNotContain("other crash", shown);
    }

    [Fact]
    public void OnlyTheGamesApplicationErrorsOfThisVersionAreTaken()
    {
        NewEventLog();
        Crash("Application Error", "Vintagestory.exe", "1.22.2.7", "kept with version");
        // The name here is in upper case and the version has three parts, yet both entries are
        // expected to be kept.
        Crash("Application Error", "VINTAGESTORY.EXE", "1.22.2", "kept in other case");
        Crash("Application Error", "Vintagestory.exe has stopped: kept on message");
        Crash("Other Source", "Vintagestory.exe", "1.22.2.7", "dropped for source");
        Crash("Application Error", "Other.exe", "1.22.2.7", "dropped for exe");
        Crash("Application Error", "Vintagestory.exe", "1.22.3.7", "dropped for version");
        Crash("Application Error", "Other.exe has stopped: dropped on message");

        var log = CrashReporterWindows.GetWindowsEventLog();

        Assert.Contains("the latest 3", log);
        Assert.Contains("kept with version", log);
        Assert.Contains("kept in other case", log);
        Assert.Contains("kept on message", log);
        Assert.DoesNotContain("dropped", log);
    }

    [Fact]
    public void OnlyTheThreeNewestCrashesAreTakenNewestFirstAndNoneGiveNull()
    {
        NewEventLog();
        Crash("Application Error", "Other.exe", "1.22.2", "crash 0");
        // With no entry for the game, the result is null rather than an empty report.
        Assert.Null(CrashReporterWindows.GetWindowsEventLog());

        for (var i = 1; i <= 4; i++)
            Crash("Application Error", "Vintagestory.exe", "1.22.2", "crash " + i);
        var log = CrashReporterWindows.GetWindowsEventLog();

        Assert.DoesNotContain("crash 1", log);
        Assert.True(log.IndexOf("crash 4") < log.IndexOf("crash 3") && log.IndexOf("crash 3") < log.IndexOf("crash 2"));
    }
}
