using System.Runtime.CompilerServices;
using Bridge.Kit.Packages;

namespace Bridge.Mobile.Tests;

internal static class Setup
{
    // Paths.Root follows XDG_DATA_HOME: every test keeps its data in a folder of its own.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("bridge-tests").FullName);

    public static PackageStore Store() => PackageStore.For("t" + Guid.NewGuid().ToString("n"));

    public static string Folder(params (string Name, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("bridge-app").FullName;
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), text);
        }
        return folder;
    }
}

// Tests that change the working folder or hold port 47444 run alone.
[CollectionDefinition("serial", DisableParallelization = true)]
public sealed class Serial;
