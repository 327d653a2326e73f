/*
 * Reads matching crash entries from the Windows Application event log on a background task and
 * hands the formatted text to the crash reporter via Eto's UI thread while the reporter's Main
 * runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using VSCrashReporter;

public class CrashReporterWindows
{
    [STAThread]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Main(string[] args)
    {
        // The application exists before the task below can Invoke on it.
        new Eto.Forms.Application();

        // Runs the log read without delaying the reporter; the result is only appended via Invoke.
        Task.Run(() =>
        {            
            string log = GetWindowsEventLog();

            Eto.Forms.Application.Instance.Invoke(() =>
            {
                VSCrashReporter.CrashReporter.Instance.AddToCrashtLog(log);
            });
        });

        VSCrashReporter.CrashReporter.Main(args);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static bool IsVintageStoryCrash(EventLogEntry entry)
    {
        if (entry.ReplacementStrings.Length > 1)
        {
            if (!entry.ReplacementStrings[0].Equals("Vintagestory.exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (entry.ReplacementStrings.Length > 2)
            {
                return entry.ReplacementStrings[1].Split('.').Take(3)
                    .SequenceEqual("1.22.2".Split('.').Take(3));
            }
        }
        
        // One string, or exactly two with a matching name, falls back to searching the message.
        return entry.Message.Contains("Vintagestory.exe");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string GetWindowsEventLog()
    {
        using var log = new EventLog("Application");
        var entries = log.Entries.Cast<EventLogEntry>().Where(x =>
        {
            return x.Source == "Application Error" && IsVintageStoryCrash(x);
        });

        // Keeps the last three in enumeration order; each anonymous object joins as its property
        // list text.
        var crashEntries = entries.Reverse().Take(3).Select(x => new { x.TimeGenerated, x.Site, x.Source, x.Message }).ToList();

        string eventLogText = null;

        if (crashEntries.Count > 0)
        {
            string crashLog = string.Join("\r\n--------------\r\n", crashEntries);

            eventLogText = $"\nEvent Log entries for Vintagestory.exe, the latest {crashEntries.Count}\r\n==================================\r\n{crashLog}";
        }

        // Null when nothing matched.
        return eventLogText;
    }
}
