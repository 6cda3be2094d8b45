using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FendeNor.Engine.Diagnostics;

namespace FendeNor.Engine.Network;

/// <summary>
/// The Settings "connection test": DNS and HTTPS reach of the backend, VPN adapters, STUN (public
/// address, UDP reach, NAT kind) and a TURN allocation, gathered into a
/// <see cref="NetworkDiagnosticReport"/> with a one-paragraph verdict.
/// </summary>
public static class NetworkDiagnostics
{
    private static readonly TimeSpan StunTimeout = TimeSpan.FromSeconds(2.5);

    /// <param name="host">Backend host name. When ELTEVO_SERVER_URL is set, its host and URL are probed instead.</param>
    public static async Task<NetworkDiagnosticReport> RunAsync(IReadOnlyList<WebRtcIceServerConfig>? iceServers, string host, CancellationToken ct = default)
    {
        var report = new NetworkDiagnosticReport();
        iceServers ??= Array.Empty<WebRtcIceServerConfig>();

        var serverUrl = ResolveServerUrl(host);
        await CheckDnsAsync(report, serverUrl.Host, ct).ConfigureAwait(false);
        if (report.DnsOk) await CheckHttpsAsync(report, serverUrl, ct).ConfigureAwait(false);
        CheckVpn(report);

        var stun = new List<StunClient.IceUrl>();
        var turn = new List<(StunClient.IceUrl Url, WebRtcIceServerConfig Cfg)>();
        foreach (var cfg in iceServers)
            foreach (var raw in cfg?.Urls ?? new List<string>())
            {
                var u = StunClient.ParseUrl(raw);
                if (u == null) continue;
                if (u.Scheme is "stun" or "stuns") stun.Add(u); else turn.Add((u, cfg!));
            }
        report.StunServerCount = stun.Count;
        report.TurnServerCount = turn.Count;
        report.TurnConfigured = turn.Any(t => !string.IsNullOrEmpty(t.Cfg.Username) && !string.IsNullOrEmpty(t.Cfg.Credential));

        await CheckStunAsync(report, stun, ct).ConfigureAwait(false);
        await CheckTurnAsync(report, turn, ct).ConfigureAwait(false);

        report.Verdict = BuildVerdict(report);
        AppLogger.Info("NetworkDiagnostics", $"Connection test: dns={report.DnsOk} udpBlocked={report.UdpBlocked} nat={report.NatType} relay={(report.RelayUntested ? "untested" : report.RelayWorks.ToString())}.");
        return report;
    }

    private static Uri ResolveServerUrl(string host)
    {
        var env = Environment.GetEnvironmentVariable("ELTEVO_SERVER_URL");
        if (!string.IsNullOrWhiteSpace(env) && Uri.TryCreate(env.Trim(), UriKind.Absolute, out var fromEnv)) return fromEnv;
        return new Uri("https://" + (string.IsNullOrWhiteSpace(host) ? "api.service.example" : host.Trim()) + "/");
    }

    private static async Task CheckDnsAsync(NetworkDiagnosticReport r, string host, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            var addrs = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            r.DnsOk = addrs.Length > 0;
            r.Lines.Add(new DiagLine { Check = "DNS", Status = r.DnsOk ? DiagStatus.Ok : DiagStatus.Fail,
                Detail = r.DnsOk ? $"{host} → {string.Join(", ", addrs.Take(3).Select(a => a.ToString()))}" : $"{host} has no addresses" });
        }
        catch (Exception ex)
        {
            r.DnsOk = false;
            r.Lines.Add(new DiagLine { Check = "DNS", Status = DiagStatus.Fail, Detail = $"{host}: {ex.Message}" });
        }
    }

    private static async Task CheckHttpsAsync(NetworkDiagnosticReport r, Uri url, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Any HTTP answer proves the server is reachable; the status only goes into the detail.
            r.Lines.Add(new DiagLine { Check = "Server", Status = DiagStatus.Ok, Detail = $"{url.GetLeftPart(UriPartial.Authority)} answered {(int)resp.StatusCode}" });
        }
        catch (Exception ex)
        {
            r.Lines.Add(new DiagLine { Check = "Server", Status = DiagStatus.Fail, Detail = $"{url.GetLeftPart(UriPartial.Authority)}: {ex.Message}" });
        }
    }

    private static void CheckVpn(NetworkDiagnosticReport r)
    {
        try
        {
            var vpn = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                 || LooksLikeVpn(n.Name) || LooksLikeVpn(n.Description)));
            r.VpnDetected = vpn != null;
            r.VpnName = vpn?.Name;
            r.Lines.Add(new DiagLine { Check = "VPN", Status = r.VpnDetected ? DiagStatus.Warn : DiagStatus.Ok,
                Detail = r.VpnDetected ? $"{vpn!.Name} is up; a VPN can block direct connections" : "none detected" });
        }
        catch (Exception ex)
        {
            r.Lines.Add(new DiagLine { Check = "VPN", Status = DiagStatus.Skipped, Detail = ex.Message });
        }
    }

    private static bool LooksLikeVpn(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant();
        return n.StartsWith("tun") || n.StartsWith("tap") || n.StartsWith("wg") || n.StartsWith("utun")
               || n.StartsWith("ppp") || n.Contains("vpn") || n.Contains("wireguard") || n.Contains("tailscale")
               || n.Contains("zerotier") || n.Contains("openvpn");
    }

    private static async Task CheckStunAsync(NetworkDiagnosticReport r, List<StunClient.IceUrl> stun, CancellationToken ct)
    {
        var udp = stun.Where(s => s.Transport == "udp").ToList();
        if (udp.Count == 0)
        {
            r.Lines.Add(new DiagLine { Check = "STUN", Status = DiagStatus.Skipped, Detail = "no STUN server configured" });
            return;
        }

        // One socket for every server: the mapping seen by two servers tells the NAT kind.
        using var socket = new UdpClient(0, AddressFamily.InterNetwork);
        var mapped = new List<IPEndPoint>();
        foreach (var s in udp.Take(3))
        {
            IPEndPoint? server = null;
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(s.Host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
                if (addrs.Length > 0) server = new IPEndPoint(addrs[0], s.Port);
            }
            catch { }
            if (server == null)
            {
                r.Lines.Add(new DiagLine { Check = "STUN", Status = DiagStatus.Warn, Detail = $"{s.Host}: name not resolved" });
                continue;
            }
            IPEndPoint? reflexive = null;
            try { reflexive = await StunClient.BindAsync(socket, server, StunTimeout, ct).ConfigureAwait(false); }
            catch (SocketException) { }
            if (reflexive != null) mapped.Add(reflexive);
            r.Lines.Add(new DiagLine { Check = "STUN", Status = reflexive != null ? DiagStatus.Ok : DiagStatus.Warn,
                Detail = reflexive != null ? $"{s.Host}:{s.Port} sees you as {reflexive}" : $"{s.Host}:{s.Port} did not answer" });
        }

        r.UdpBlocked = mapped.Count == 0;
        if (r.UdpBlocked)
        {
            r.Lines.Add(new DiagLine { Check = "UDP", Status = DiagStatus.Fail, Detail = "no STUN server answered over UDP" });
            return;
        }

        var pub = mapped[0].Address;
        r.PublicIp = pub.ToString();
        var local = LocalAddresses();
        if (local.Contains(pub)) r.NatType = "open";
        else if (IsCgnat(pub)) r.NatType = "cgnat";
        else if (mapped.Count >= 2) r.NatType = mapped.All(m => m.Equals(mapped[0])) ? "cone" : "symmetric";
        else r.NatType = "unknown";

        var natStatus = r.NatType is "symmetric" or "cgnat" ? DiagStatus.Warn : DiagStatus.Ok;
        r.Lines.Add(new DiagLine { Check = "NAT", Status = natStatus, Detail = r.NatType switch
        {
            "open" => "no NAT (public address on this machine)",
            "cone" => "same public port for every server: direct connections work",
            "symmetric" => "public port changes per server: direct connections usually fail",
            "cgnat" => "carrier-grade NAT (100.64.0.0/10): direct connections usually fail",
            _ => "only one server answered, NAT kind unknown",
        } });
    }

    private static async Task CheckTurnAsync(NetworkDiagnosticReport r, List<(StunClient.IceUrl Url, WebRtcIceServerConfig Cfg)> turn, CancellationToken ct)
    {
        var candidates = turn.Where(t => t.Url.Transport == "udp" && !string.IsNullOrEmpty(t.Cfg.Username) && !string.IsNullOrEmpty(t.Cfg.Credential)).ToList();
        if (candidates.Count == 0)
        {
            r.RelayUntested = true;
            r.Lines.Add(new DiagLine { Check = "Relay", Status = r.TurnServerCount > 0 ? DiagStatus.Skipped : DiagStatus.Warn,
                Detail = r.TurnServerCount > 0 ? "no UDP relay with credentials to test" : "no relay (TURN) server configured" });
            return;
        }

        foreach (var (url, cfg) in candidates.Take(2))
        {
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(url.Host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
                if (addrs.Length == 0) continue;
                var (ok, detail) = await StunClient.TryAllocateAsync(new IPEndPoint(addrs[0], url.Port), cfg.Username!, cfg.Credential!, StunTimeout, ct).ConfigureAwait(false);
                r.Lines.Add(new DiagLine { Check = "Relay", Status = ok ? DiagStatus.Ok : DiagStatus.Fail, Detail = $"{url.Host}:{url.Port}: {detail}" });
                if (ok) { r.RelayWorks = true; return; }
            }
            catch (Exception ex)
            {
                r.Lines.Add(new DiagLine { Check = "Relay", Status = DiagStatus.Fail, Detail = $"{url.Host}:{url.Port}: {ex.Message}" });
            }
        }
    }

    private static HashSet<IPAddress> LocalAddresses()
    {
        var set = new HashSet<IPAddress>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var a in n.GetIPProperties().UnicastAddresses)
                    set.Add(a.Address);
        }
        catch { }
        return set;
    }

    private static bool IsCgnat(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b.Length == 4 && b[0] == 100 && (b[1] & 0xC0) == 64;
    }

    internal static string BuildVerdict(NetworkDiagnosticReport r)
    {
        string verdict;
        if (!r.DnsOk)
            verdict = "Can't reach the ElteVo servers (name lookup failed). Check your internet connection.";
        else if (r.UdpBlocked && r.StunServerCount == 0)
            verdict = "The server sent no STUN servers, so direct connections could not be tested.";
        else if (r.UdpBlocked)
            verdict = r.RelayWorks
                ? "UDP to the internet is blocked on this network. Streams will go through the relay server (more latency)."
                : "UDP to the internet is blocked and no relay server worked. Streams can't connect from this network.";
        else if (r.NatType is "symmetric" or "cgnat")
            verdict = r.RelayWorks
                ? $"Your network's NAT ({r.NatType}) blocks direct connections. Streams will use the relay server."
                : $"Your network's NAT ({r.NatType}) blocks direct connections, and the relay could not be confirmed. Some sessions may fail to connect.";
        else
            verdict = "Your network is ready for direct peer-to-peer streams.";
        if (r.VpnDetected) verdict += $" A VPN ({r.VpnName}) is active; if sessions fail, try without it.";
        return verdict;
    }
}
