namespace Bridge.Kit.Storage;

public static class Paths
{
    /// <summary>
    /// The program's data folder: "Bridge" under the user's local application data, which on Linux
    /// follows XDG_DATA_HOME.
    /// </summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Bridge");
}

// One line each to standard error; standard output is the window's channel.
public static class Log
{
    public static void Info(string message) => Console.Error.WriteLine("info: " + message);

    public static void Warn(string message) => Console.Error.WriteLine("warn: " + message);
}
