using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

using static Vintagestory.Client.NoObf.ClientSettings;

namespace SetAlternativeMasterserver;

public static class Program
{
    private const string URL = "https://vintagestory.github.io/servers/master.json";
    public static string[] ASSEMBLY_PATHS;

    private record Resp(string masterserverUrl);

    /// <summary>
    /// Runs when this module loads, before Main, so the resolver is hooked before any game type
    /// from the static using is needed.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
    }

    [STAThread]
    public static void Main(string[] rawArgs)
    {
        using (var http = new HttpClient())
        {
            // Blocking on Result is acceptable here because Main is synchronous and makes only
            // this one call.
            var httpResp = http.GetAsync(URL).Result;
            // On a failed status nothing is written, so the saved settings stay as they were.
            if (httpResp.IsSuccessStatusCode)
            {
                // Expects a JSON object with a "masterserverUrl" field; that value replaces the
                // client setting before it is saved.
                MasterserverUrl = httpResp.Content.ReadFromJsonAsync<Resp>().Result.masterserverUrl;
                Inst.Save(false);
            }
        }
    }

    public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
    {
        // This assembly resolver is made to be used at client side, because it needs to resolve
        // both vintagestory and lib dll's.

        // The vintagestory directory is determined on this order:
        // 1. The operative system varies, Windows will use backslash, Linux and Mac will use forward slash
        // 2. The first directory will be the current directory (AppDomain.CurrentDomain.BaseDirectory).
        // 3. Seconds directory will be the parent of the first one: Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory).
        // 4. In windows, only: The VintageStory directory on the current user's app data.
        // 5. In Windows, only: (x64) "C:/Program Files/Vintagestory"
        // 6. In windows, only: (x86) "C:/Program Files (x86)/Vintagestory"
        // 7. In Mac or Linux, only: The "~/Downloads/vintagestory" directory
        // 8. In Mac or Linux, only: The "~/ApplicationData/vintagestory" directory
        // 9. In Linux, only: The "/usr/share/vintagestory" directory
        // 10. In Linux, only: The "/opt/vintagestory" directory

        if (ASSEMBLY_PATHS == null)
        {
            // The install is looked up once, on the first failed resolve, and the result is kept
            // for all later ones.
            var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The trailing separator is trimmed first, since GetDirectoryName on "a/b/" yields
            // "a/b" rather than "a".
            var parentDirectory = Path.GetDirectoryName(currentDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            string[] vsDirLookupPaths;
            // A backslash separator is the only test used to tell Windows from Linux and Mac.
            if (Path.DirectorySeparatorChar == '\\') // Windows
            {
                vsDirLookupPaths = [
                    currentDirectory,
                    parentDirectory,
                    Path.Combine(appDataDirectory, "Vintagestory"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Vintagestory"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Vintagestory"),
                ];
            }
            else // Linux and Mac
            {
                vsDirLookupPaths = [
                    currentDirectory,
                    parentDirectory,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads/vintagestory"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ApplicationData/vintagestory"),
                    "/usr/share/vintagestory",
                    "/opt/vintagestory",
                ];
            }
            
            foreach (var vsDir in vsDirLookupPaths)
            {
                if (File.Exists(Path.Combine(vsDir, "VintagestoryLib.dll")))
                {
                    // Search order matters: the install root and its Lib folder win over either
                    // Mods folder when a name exists in more than one.
                    ASSEMBLY_PATHS = [
                        vsDir,
                        Path.Combine(vsDir, "Lib"),
                        Path.Combine(vsDir, "Mods"),
                        Path.Combine(appDataDirectory, "VintagestoryData", "Mods")
                    ];
                    break;
                }
            }
            
            // Every candidate lacked VintagestoryLib.dll, so the error is shown on screen and also
            // written beside the executable.
            if (ASSEMBLY_PATHS == null)
            {
                var errMsg = 
@"Error; Vintagestory not found!
Make sure you're using the right .NET version.
Otherwise, place the executable in the same folder where you installed Vintagestory, or install Vintagestory to one of ""%AppData%\Vintagestory"", ""C:\Program Files\Vintagestory"", ""C:\Program Files (x86)\Vintagestory"" on Windows or /usr/share/vintagestory on Linux.";
                Console.WriteLine(errMsg);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ERROR.txt"), errMsg);
                throw new Exception("Failed to locate vintagestory.");
            }
        }


        var dllFileName = new AssemblyName(args.Name).Name + ".dll";
        var exeFileName = new AssemblyName(args.Name).Name + ".exe";

        foreach (var asmPath in ASSEMBLY_PATHS)
        {

            var dllFilePath = Path.Combine(asmPath, dllFileName);
            var exeFilePath = Path.Combine(asmPath, exeFileName);

            // For each directory a .dll is tried before a .exe of the same name.
            var actualAssemblyPath = File.Exists(dllFilePath) ? dllFilePath : (File.Exists(exeFilePath) ? exeFilePath : null);

            if (actualAssemblyPath != null)
            {
                try
                {
                    // LoadFrom also lets the loaded assembly's own dependencies be found next to
                    // it.
                    return Assembly.LoadFrom(actualAssemblyPath);
                }
                catch (Exception ex)
                {
                    // Wrapped so the message names the assembly and the file that failed.
                    throw new Exception($"Failed to load assembly '{args.Name}' from '{actualAssemblyPath}'", ex);
                }
            }
        }

        // Reached when no search directory holds the file; returning null lets the runtime raise
        // its own load failure.
        var msg = $"Client side assembly resolver did not find the assembly in the binary path, the lib path or the mods path. Tested for the following paths: {string.Join("", ASSEMBLY_PATHS.Select(path => "\n  " + path))}";
        Console.WriteLine(msg);

        return null;
    }
}
