// Stand-in for the game's client library, not the game's code: only the client settings that
// SetAlternativeMasterserver uses, kept as JSON in clientsettings.json in the game's data folder.
using System.Text.Json.Nodes;

namespace Vintagestory.Client.NoObf;

public class ClientSettings
{
    static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VintagestoryData");
    static readonly string FilePath = Path.Combine(DataFolder, "clientsettings.json");

    public static ClientSettings Inst { get; } = new ClientSettings();

    readonly JsonObject values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)).AsObject() : new JsonObject();

    public static string MasterserverUrl
    {
        get => (string)Inst.values["masterserverUrl"];
        set => Inst.values["masterserverUrl"] = value;
    }

    public void Save(bool force)
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, values.ToJsonString());
    }
}
