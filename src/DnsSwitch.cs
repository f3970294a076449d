namespace BrateLin.WebProtect {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Net;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;
  using Microsoft.Win32;

  internal static class DnsSwitch {
    /// <summary>
    /// Record the DNS the machine is ACTUALLY using right now (e.g. the corporate domain DNS) BEFORE we
    /// hijack any adapter. The first IPv4 DNS server of the active adapters is written to the data folder.
    /// </summary>
    internal static void CaptureUpstream(string dataDir, Action<string> log) {
      try {
        string upstream = null;
        foreach (var nic in ActiveAdapters()) {
          foreach (var d in nic.GetIPProperties().DnsAddresses) {
            // Only IPv4 servers are considered, so the "::1" check below never matches.
            if (d.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
            string s = d.ToString();
            if (s == "127.0.0.1" || s == "::1") continue;     // never "capture" our own loopback
            upstream = s; break;
          }
          if (upstream != null) break;
        }
        if (upstream != null) {
          try { File.WriteAllText(Path.Combine(dataDir, "upstream-dns.txt"), upstream); } catch { }
          log?.Invoke("[dns] captured upstream " + upstream);
        } else log?.Invoke("[dns] no upstream captured — proxy uses config default");
      } catch (Exception ex) { log?.Invoke("[dns] capture failed: " + ex.Message); }
    }


    internal static string BackupPath() {
      // Kept under CommonApplicationData rather than dataDir, so the backup does not depend on the
      // data folder that is passed in.
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATELIN", "WebProtect");
      try { Directory.CreateDirectory(dir); } catch { }
      return Path.Combine(dir, "dns-backup.txt");
    }
    /// <summary>Once, before the first DNS point, record each active adapter's CURRENTLY-configured
    /// static DNS (if any — blank means it was on DHCP). Never overwritten while it exists, so
    /// the recorded original is what the machine had before this product touched it.</summary>
    private static void CaptureForRestore(Action<string> log) {
      try {
        string path = BackupPath();
        // Because the file is deleted only by Restore, repeated PointAdapters calls keep the
        // original settings rather than 127.0.0.1.
        if (File.Exists(path)) return;    // first capture wins; never overwrite an existing backup
        var lines = new List<string>();
        foreach (var nic in ActiveAdapters()) {
          string staticV4 = "";
          try {
            using (RegistryKey nicKey = Registry.LocalMachine.OpenSubKey(
                  "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + nic.Id)) {
              string dns = nicKey == null ? null : nicKey.GetValue("NameServer") as string;
              if (!string.IsNullOrWhiteSpace(dns) && dns.IndexOf("127.0.0.1") < 0) staticV4 = dns.Trim();
            }
          } catch { }
          // Each line has the form "name<TAB>servers". The adapter name is the key Restore looks
          // up, so a renamed adapter falls back to DHCP.
          lines.Add(nic.Name + "\t" + staticV4);
        }
        File.WriteAllLines(path, lines);
        log?.Invoke("[dns] captured original DNS for " + lines.Count + " adapter(s) (restore = exact, never automatic)");
      } catch (Exception ex) { log?.Invoke("[dns] capture-for-restore failed: " + ex.Message); }
    }

    internal static void PointAdapters(Action<string> log) {
      try {
        CaptureForRestore(log);   // safety net: record what each adapter had BEFORE we hijack it
        int changed = 0;
        foreach (var nic in ActiveAdapters()) {
          // Only the IPv4 result is counted. An IPv6 failure is ignored.
          if (Netsh("interface ipv4 set dnsservers name=\"" + nic.Name + "\" static 127.0.0.1 primary")) changed++;
          Netsh("interface ipv6 set dnsservers name=\"" + nic.Name + "\" static ::1 primary");
        }
        Flush();
        log?.Invoke("[dns] pointed " + changed + " adapter(s) at 127.0.0.1");
      } catch (Exception ex) { log?.Invoke("[dns] point failed: " + ex.Message); }
    }

    internal static void Restore(Action<string> log) {
      try {
        string backupPath = BackupPath();
        // Adapters are matched by name without regard to case.
        var backup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // adapter -> static v4 (or "")
        if (File.Exists(backupPath)) {
          foreach (var line in File.ReadAllLines(backupPath)) {
            int tab = line.IndexOf('\t');
            if (tab < 0) continue;
            backup[line.Substring(0, tab)] = line.Substring(tab + 1);
          }
        }
        int n = 0;
        foreach (var nic in ActiveAdapters()) {
          string staticV4 = null;
          string[] addrs = null;
          if (backup.TryGetValue(nic.Name, out staticV4) && !string.IsNullOrWhiteSpace(staticV4))
            addrs = Array.FindAll(staticV4.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries), IsIpAddress);
          if (addrs != null && addrs.Length > 0) {
            // Adapter originally had a STATIC DNS (e.g. corporate AD's internal DNS) — put it back.
            Netsh("interface ipv4 set dnsservers name=\"" + nic.Name + "\" static " + addrs[0] + " primary");
            // Netsh index numbers start at 1, so the second server gets index 2.
            for (int i = 1; i < addrs.Length; i++) Netsh("interface ipv4 add dnsservers name=\"" + nic.Name + "\" " + addrs[i] + " index=" + (i + 1));
            log?.Invoke("[dns] " + nic.Name + " -> restored static " + staticV4);
          } else {
            // NOT originally static (DHCP / not captured) — leave it on DHCP as before.
            Netsh("interface ipv4 set dnsservers name=\"" + nic.Name + "\" dhcp");
          }
          // IPv6 DNS is always returned to DHCP, because its original value is not recorded.
          Netsh("interface ipv6 set dnsservers name=\"" + nic.Name + "\" dhcp");
          n++;
        }
        Flush();
        // Deleting the backup lets the next PointAdapters record fresh originals.
        try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }
        log?.Invoke("[dns] restored original DNS on " + n + " adapter(s)");
      } catch (Exception ex) { log?.Invoke("[dns] restore failed: " + ex.Message); }
    }

    private static bool IsIpAddress(string s) {
      IPAddress ip;
      return IPAddress.TryParse(s, out ip);
    }

    private static IEnumerable<NetworkInterface> ActiveAdapters() {
      var list = new List<NetworkInterface>();
      foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
        if (nic.OperationalStatus != OperationalStatus.Up) continue;
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
        list.Add(nic);
      }
      return list;
    }

    private static bool Netsh(string args) {
      try {
        var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // If netsh is still running after 8 s, reading ExitCode throws. The catch then reports the
        // call as failed.
        using (var p = Process.Start(psi)) { p.WaitForExit(8000); return p.ExitCode == 0; }
      } catch { return false; }
    }
    private static void Flush() {
      try { var psi = new ProcessStartInfo("ipconfig", "/flushdns") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }; using (var p = Process.Start(psi)) p.WaitForExit(5000); } catch { }
    }
  }
}
