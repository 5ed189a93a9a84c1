using System.Net;
using Bridge.Kit.Storage;

namespace Bridge.Mobile.Tests;

// Tailnet finds Tailscale relative to the working folder here, so these run alone.
[Collection("serial")]
public sealed class TailnetTests
{
    private static string Stubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    private static T In<T>(string folder, Func<T> run)
    {
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try { return run(); }
        finally { Environment.CurrentDirectory = was; }
    }

    [Fact]
    public void ReadSaysWhatIsWrong()
    {
        string? problem = null;
        Assert.Null(In(Setup.Folder(), () => Tailnet.Read(out problem)));
        Assert.StartsWith("Tailscale isn't installed on this PC.", problem);
        // This machine holds no 100.64.0.0/10 address, so its stand-in is not connected.
        Assert.Null(In(Stubs(), () => Tailnet.Read(out problem)));
        Assert.StartsWith("Tailscale isn't connected.", problem);
    }

    [Fact]
    public void CertificateIsMadeOnceThenKept()
    {
        var self = new Tailnet.Self("desk", $"desk-{Guid.NewGuid():n}.tailnet-stub.ts.net", IPAddress.Parse("100.100.100.100"));
        string? problem = null;
        using var first = In(Stubs(), () => Tailnet.Certificate(self, out problem));
        Assert.Null(problem);
        Assert.True(first!.HasPrivateKey);
        Assert.True(File.Exists(Path.Combine(Paths.Root, "cert", self.Dns + ".crt")));
        // From a folder without Tailscale, only the kept certificate can answer.
        using var second = In(Setup.Folder(), () => Tailnet.Certificate(self, out problem));
        Assert.Equal(first.Thumbprint, second!.Thumbprint);
    }
}
