/*
 * Checks DnsSwitch's adapter changes by reading back the netsh and ipconfig command lines written
 * to the NETSH_LOG file. xUnit builds a new instance for each test, so each test gets its own log
 * file and the stubs first on PATH, and no backup file is left over from an earlier test.
 */
namespace BrateLin.WebProtect.Tests {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.NetworkInformation;
  using Xunit;

  /// <summary>The adapter jobs, through the netsh and ipconfig stand-ins in stubs/.</summary>
  public class DnsSwitchTests {
    private readonly string _netshLog = Path.GetTempFileName();
    /// <summary>
    /// These are the adapters the tests expect DnsSwitch to touch: up, and neither loopback nor
    /// tunnel.
    /// </summary>
    private readonly List<string> _adapters = NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
        .Select(n => n.Name).ToList();

    public DnsSwitchTests() {
      string dir = AppContext.BaseDirectory;
      while (!File.Exists(Path.Combine(dir, "stubs", "netsh"))) dir = Path.GetDirectoryName(dir);
      string stubs = Path.Combine(dir, "stubs");
      string path = Environment.GetEnvironmentVariable("PATH");
      // The stubs are prepended with ':', the Unix PATH separator, so netsh and ipconfig resolve
      // to the stubs. The StartsWith check keeps later instances from prepending again.
      if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
      Environment.SetEnvironmentVariable("NETSH_LOG", _netshLog);
      File.Delete(DnsSwitch.BackupPath());
    }

    [Fact]
    public void PointAdapters_ThenRestore_PointsEachAdapterAtTheProxyAndBackToDhcp() {
      Assert.NotEmpty(_adapters);
      DnsSwitch.PointAdapters(null);
      Assert.True(File.Exists(DnsSwitch.BackupPath()));
      DnsSwitch.Restore(null);
      string log = File.ReadAllText(_netshLog);
      foreach (string a in _adapters) {
        int point = log.IndexOf("netsh interface ipv4 set dnsservers name=" + a + " static 127.0.0.1 primary");
        int restore = log.IndexOf("netsh interface ipv4 set dnsservers name=" + a + " dhcp");
        // Both commands must exist, and the point command must come first. A missing restore gives
        // -1 and the empty range 0..-2, and a missing point gives -1, which falls below the range.
        Assert.InRange(point, 0, restore - 1);
      }
      Assert.Contains("ipconfig /flushdns", log);
      Assert.False(File.Exists(DnsSwitch.BackupPath()));
    }

    [Fact]
    public void Restore_PutsBackTheStaticServersFromTheBackup() {
      string a = _adapters[0];
      // Backup line: the adapter name, a tab, then comma-separated servers. The first server is
      // set as primary and the next is added at index 2.
      File.WriteAllText(DnsSwitch.BackupPath(), a + "\t10.1.1.1,10.1.1.2\n");
      DnsSwitch.Restore(null);
      string log = File.ReadAllText(_netshLog);
      Assert.Contains("netsh interface ipv4 set dnsservers name=" + a + " static 10.1.1.1 primary", log);
      Assert.Contains("netsh interface ipv4 add dnsservers name=" + a + " 10.1.1.2 index=2", log);
    }

    [Fact]
    public void CaptureUpstream_WritesTheCurrentServerIntoTheDataFolder() {
      string dir = Directory.CreateTempSubdirectory().FullName;
      string logged = null;
      DnsSwitch.CaptureUpstream(dir, s => logged = s);
      string upstream = File.ReadAllText(Path.Combine(dir, "upstream-dns.txt"));
      // The file must hold one address that parses, and the log line must name exactly that text.
      Assert.True(IPAddress.TryParse(upstream, out _));
      Assert.Equal("[dns] captured upstream " + upstream, logged);
    }
  }
}
