using System.Text.Json;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Theming;

public static class SharedTheme
{
    /// <summary>
    /// The theme for one app: its own under Paths.Root/themes when the PC has given it one, else
    /// the shared theme shipped beside the program.
    /// </summary>
    public static JsonElement Read(string id)
    {
        var own = Path.Combine(Paths.Root, "themes", id + ".json");
        var path = File.Exists(own) ? own : Path.Combine(AppContext.BaseDirectory, "themes", "theme.json");
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        return doc.RootElement.Clone();
    }

    // What a page applies: a notice carrying the theme.
    public static object Message(JsonElement theme) => new { jsonrpc = "2.0", method = "theme", @params = theme };
}

public static class ThemePages
{
    // The PC's design-system fonts are put under Paths.Root/themes/fonts; none ship.
    public static string? FontFile(string name)
    {
        var path = Path.Combine(Paths.Root, "themes", "fonts", name);
        return File.Exists(path) ? path : null;
    }
}
