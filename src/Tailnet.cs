using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Kit.Storage;

namespace Bridge.Mobile;

/// <summary>
/// Tailscale hands out TLS certificates for every machine on a tailnet, and a phone on
/// that tailnet already knows where it lives. Asking the tailscale that is installed on
/// this PC is how the PC gets one: it does the ACME work and rebuilds it before it lapses.
/// </summary>
internal static class Tailnet
{
    /// <summary>
    /// Looks only under the two Program Files folders, so a tailscale.exe found elsewhere is never
    /// run; null means not installed.
    /// </summary>
    private static string? Exe()
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (Path.Combine(root, "Tailscale", "tailscale.exe") is var p && File.Exists(p)) return p;
        }
        return null; // on PATH is not something we rely on
    }

    /// <summary>
    /// Returns exit code -1 with a fixed message when tailscale outlives the timeout, so callers
    /// treat a hang like a failed run.
    /// </summary>
    private static (int code, string output, string error) Run(string args, int seconds)
    {
        var run = new ProcessStartInfo(Exe() ?? throw new FileNotFoundException("tailscale.exe"), args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(run)!;
        // Reading both streams while we wait is what keeps tailscale from sitting on a
        // full pipe and timing out.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(seconds * 1000))
        {
            // The process may exit between the timeout and the kill, which throws
            // InvalidOperationException; that race is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            return (-1, "", "Tailscale didn't answer.");
        }
        // Both reads were started before waiting, so Result here only drains what the exited
        // process already wrote.
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Whether the tailnet is up, and what this PC is called on it.</summary>
    public static Self? Read(out string? problem)
    {
        problem = null;
        // Checked first so a missing install gets its own message instead of the
        // FileNotFoundException that Run would throw.
        if (Exe() is null)
        {
            problem = "Tailscale isn't installed on this PC. Bridge Mobile reaches your phone through Tailscale.";
            return null;
        }
        try
        {
            var (code, json, _) = Run("status --json", 10);
            if (code != 0 || json.Length == 0)
            {
                problem = "Tailscale isn't running. Open Tailscale and sign in, then try again.";
                return null;
            }
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("BackendState", out var state) || state.GetString() != "Running")
            {
                problem = "Tailscale isn't connected. Open Tailscale and connect, then try again.";
                return null;
            }
            if (!root.TryGetProperty("Self", out var self))
            {
                problem = "Tailscale didn't say what this PC is called.";
                return null;
            }
            // "name.tailnet.ts.net." — a trailing dot is fine in DNS and in nothing else.
            var dns = (self.TryGetProperty("DNSName", out var d) ? d.GetString() ?? "" : "").TrimEnd('.').ToLowerInvariant();
            var host = self.TryGetProperty("HostName", out var h) ? h.GetString() ?? "" : "";

            IPAddress? address = null;
            // Takes the first IPv4 entry; IPv6 addresses in the list are skipped because
            // IsTailscale accepts only four-byte addresses.
            if (self.TryGetProperty("TailscaleIPs", out var ips) && ips.ValueKind == JsonValueKind.Array)
                foreach (var ip in ips.EnumerateArray())
                    if (IPAddress.TryParse(ip.GetString(), out var a) && a.AddressFamily == AddressFamily.InterNetwork) { address = a; break; }

            // A DNS name ending in ts.net only appears once MagicDNS is on, which is why that is
            // what the message asks for.
            if (address is null || !IsTailscale(address) || !dns.EndsWith(".ts.net", StringComparison.Ordinal))
            {
                problem = "This PC has no Tailscale name yet. Turn on MagicDNS for your tailnet in Tailscale's admin console.";
                return null;
            }
            // Falls back to the first DNS label, e.g. "desk" from "desk.tailnet.ts.net", when
            // HostName is empty.
            return new Self(host.Length > 0 ? host : dns.Split('.')[0], dns, address);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            Log.Warn("tailnet: " + e.Message);
            problem = "Tailscale didn't answer. Open Tailscale, then try again.";
            return null;
        }
    }

    /// <summary>
    /// 100.x is what Tailscale (and carrier-grade NAT) hands out; 192.168 is your wifi router.
    /// Bridge Mobile only ever talks to one of the former.
    /// </summary>
    internal static bool IsTailscale(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b.Length == 4 && b[0] == 100 && (b[1] & 0xC0) == 64;
    }

    public sealed record Self(string Name, string Dns, IPAddress Address);

    /// <summary>How long before its end a certificate is renewed.</summary>
    internal static readonly TimeSpan Renewal = TimeSpan.FromDays(14);

    /// <summary>
    /// The certificate this PC serves under, fetching or renewing one first if need be.
    /// </summary>
    public static X509Certificate2? Certificate(Self self, out string? problem)
    {
        problem = null;
        // Only a plain host name is ever put on tailscale's command line.
        if (string.IsNullOrEmpty(self.Dns) || !Regex.IsMatch(self.Dns, "^[a-z0-9.-]+$")) return Fail(out problem);
        var dir = Path.Combine(Paths.Root, "cert");
        var crt = Path.Combine(dir, self.Dns + ".crt");
        var key = Path.Combine(dir, self.Dns + ".key");
        try
        {
            Directory.CreateDirectory(dir);

            // Returns null when either file is missing, which sends every first run to tailscale
            // cert.
            var have = Load(crt, key);
            // Tailscale renews once it is close to lapsing; asking early costs nothing and
            // stops a PC that has been shut off for a while from serving one over.
            if (have is not null && have.NotAfter > DateTime.Now.Add(Renewal))
                return have;

            // Ninety seconds because issuing a certificate waits on the certificate authority, not
            // just the local client.
            var (code, _, err) = Run($"cert --cert-file \"{crt}\" --key-file \"{key}\" {self.Dns}", 90);
            if (code != 0)
            {
                Log.Warn("tailnet: cert: " + err.Trim());
                // A failed renewal still serves the old certificate while it has not yet expired,
                // so a temporary outage costs nothing.
                if (have is not null && have.NotAfter > DateTime.Now) return have;
                // Picks the admin-console hint by matching phrases in tailscale's error text; any
                // other failure gets the generic message.
                problem = err.Contains("HTTPS", StringComparison.OrdinalIgnoreCase)
                       || err.Contains("not enabled", StringComparison.OrdinalIgnoreCase)
                       || err.Contains("does not support", StringComparison.OrdinalIgnoreCase)
                    ? "Turn on HTTPS Certificates for your tailnet in Tailscale's admin console (DNS, then HTTPS Certificates), then try again."
                    : "Tailscale couldn't give this PC its certificate. Check that Tailscale is connected, then try again.";
                return null;
            }
            // Exit code 0 with no readable files still counts as failure.
            return Load(crt, key) ?? Fail(out problem);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception)
        {
            Log.Warn("tailnet: cert: " + e.Message);
            return Fail(out problem);
        }
    }

    private static X509Certificate2? Fail(out string? problem)
    {
        problem = "This PC's Tailscale certificate couldn't be read. Try again.";
        return null;
    }

    /// <summary>
    /// tailscale writes PEM and SslStream wants PFX. The key is then only ever in memory.
    /// </summary>
    private static X509Certificate2? Load(string crt, string key)
    {
        if (!File.Exists(crt) || !File.Exists(key)) return null;
        // The PEM-loaded certificate is disposed here; only the PFX copy leaves this method.
        using var pem = X509Certificate2.CreateFromPemFile(crt, key);
        return new X509Certificate2(pem.Export(X509ContentType.Pfx), (string?)null,
            X509KeyStorageFlags.EphemeralKeySet);
    }
}
