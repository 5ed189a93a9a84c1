using System.Text.Json;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// One package's documents, each a JSON file in a folder of the package's own under Paths.Root.
/// </summary>
public sealed class PackageStore
{
    private readonly string _folder;

    private PackageStore(string folder) => _folder = folder;

    public static PackageStore For(string id) => new(Path.Combine(Paths.Root, "packages", id));

    private string PathOf(string name) => Path.Combine(_folder, name + ".json");

    // Null when nothing is stored under the name; a corrupt file lets its JsonException out.
    public JsonElement? Doc(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        return doc.RootElement.Clone();
    }

    public void SetDoc(string name, JsonElement element)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(PathOf(name), element.GetRawText());
    }
}
