using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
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

    [Fact]
    public void RetryServesARenewedCertificateOnceTheOldOneNearsItsEnd()
    {
        // The kept certificate leaves its last fourteen days ten seconds from now; the stand-in names
        // this PC after its host name.
        var dns = Regex.Replace(Environment.MachineName.ToLowerInvariant(), "[^a-z0-9-]", "-") + ".tailnet-stub.ts.net";
        var ends = DateTimeOffset.Now.AddDays(14).AddSeconds(10);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var old = new CertificateRequest("CN=" + dns, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-1), ends);
        Directory.CreateDirectory(Path.Combine(Paths.Root, "cert"));
        File.WriteAllText(Path.Combine(Paths.Root, "cert", dns + ".crt"), old.ExportCertificatePem());
        File.WriteAllText(Path.Combine(Paths.Root, "cert", dns + ".key"), key.ExportPkcs8PrivateKeyPem());

        // Started as the README starts it on a tailnet address, in a network of its own.
        var start = new ProcessStartInfo("unshare", ["-n", "sh", "-c",
            "ip link set lo up && ip addr add 100.100.100.100/32 dev lo && exec dotnet \"$0\"",
            Path.Combine(AppContext.BaseDirectory, "Bridge.Mobile.dll")])
        { WorkingDirectory = Stubs(), RedirectStandardInput = true, RedirectStandardOutput = true };
        using var program = Process.Start(start)!;
        bool Retry(int id)
        {
            program.StandardInput.WriteLine($$"""{"jsonrpc":"2.0","id":{{id}},"method":"mobile.retry"}""");
            while (program.StandardOutput.ReadLine() is { } line)
                if (line.Contains($"\"id\":{id},")) return line.Contains("\"running\":true");
            return false;
        }
        // Whether the certificate served lasts past the next fourteen days and a minute.
        bool Lasts()
        {
            using var check = Process.Start("nsenter", [$"--net=/proc/{program.Id}/ns/net", "sh", "-c",
                $"openssl s_client -connect 100.100.100.100:{Server.Port} </dev/null 2>/dev/null | openssl x509 -noout -checkend 1209660"])!;
            check.WaitForExit();
            return check.ExitCode == 0;
        }

        try
        {
            Assert.True(Retry(1));
            Assert.False(Lasts());
            Thread.Sleep(ends - DateTimeOffset.Now.AddDays(14) + TimeSpan.FromSeconds(1));
            Assert.True(Retry(2));
            Assert.True(Lasts());
        }
        finally { program.StandardInput.Close(); program.WaitForExit(); }
    }
}
