/*
 * Tests that run SetAlternativeMasterserver's Program against a local fake of the master list host
 * and check clientsettings.json under a temporary HOME. RunAgainstMasterList starts a fresh proxy
 * for each test and routes every HttpClient through it. It also copies the settings library into
 * the install folder and clears any earlier settings before calling Main.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using MasterList;
using SetAlternativeMasterserver;
using Xunit;

public class ProgramTests
{
    static readonly string Home = Directory.CreateTempSubdirectory().FullName;
    static readonly string Install = Path.Combine(Home, "Downloads", "vintagestory");
    static readonly string SettingsFile = Path.Combine(Home, ".config", "VintagestoryData", "clientsettings.json");

    // The process reads its trusted roots once, so the master list's certificate is trusted once,
    // under a HOME of its own.
    static ProgramTests()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(MasterListHost.Certificate);
    }

    static void RunAgainstMasterList(int status, string body)
    {
        // Start returns the port of a new loopback proxy, which answers CONNECT itself and then
        // serves the given status and body over TLS.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + MasterListHost.Start(status, body));
        Directory.CreateDirectory(Install);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/VintagestoryLib/bin/Debug/net10.0/VintagestoryLib.dll"), Path.Combine(Install, "VintagestoryLib.dll"), true);
        // Removing the file lets the failed-status test prove that nothing was written.
        File.Delete(SettingsFile);
        Program.Main([]);
    }

    [Fact]
    public void MainSavesTheMasterserverUrlOfTheMasterList()
    {
        RunAgainstMasterList(200, """{"masterserverUrl": "https://master.example/api/"}""");

        Assert.Equal("https://master.example/api/", (string)JsonNode.Parse(File.ReadAllText(SettingsFile))["masterserverUrl"]);
    }

    [Fact]
    public void MainSavesNothingOnAFailedStatus()
    {
        RunAgainstMasterList(503, "");

        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void AssemblyResolveWithoutAnInstallWritesTheErrorAndThrows()
    {
        if (Directory.Exists(Install))
            Directory.Delete(Install, true);
        // Clearing ASSEMBLY_PATHS keeps paths that an earlier test set from being reused, so the
        // resolver has to look for the deleted install.
        Program.ASSEMBLY_PATHS = null;

        Assert.Throws<Exception>(() => Program.AssemblyResolve(null, new ResolveEventArgs("VintagestoryLib")));
        // The resolver leaves its message in ERROR.txt beside the test binaries.
        Assert.Contains("Make sure you're using the right .NET version.", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ERROR.txt")));
    }
}
