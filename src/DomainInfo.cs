/*
 * Works out which DNS suffixes count as internal on this machine, using the Windows join
 * information, the TCP/IP registry parameters and the DNS suffixes of up adapters. IsDomainJoined
 * asks netapi32 first and falls back to the registry, and InternalSuffixes merges its answer with
 * the other sources into one deduplicated list.
 */
namespace BrateLin.WebProtect {
  using System;
  using System.Collections.Generic;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;
  using System.Runtime.InteropServices;
  using Microsoft.Win32;

  internal static class DomainInfo {
    internal static bool IsDomainJoined(out string domain) {
      domain = null;
      IntPtr buf = IntPtr.Zero;
      try {
        int type;
        // A zero return with buffer type 3 means buf holds the joined domain's name as a UTF-16
        // string; any other result moves on to the registry.
        if (NetGetJoinInformation(null, out buf, out type) == 0 && type == NetSetupDomainName) {
          domain = Marshal.PtrToStringUni(buf);
          if (!string.IsNullOrWhiteSpace(domain)) return true;
        }
      } catch { } finally { if (buf != IntPtr.Zero) NetApiBufferFree(buf); }
      try {
        using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters")) {
          // Domain is preferred over NV Domain, and either non-blank value is enough to return
          // true.
          string d = key?.GetValue("Domain") as string ?? key?.GetValue("NV Domain") as string;
          if (!string.IsNullOrWhiteSpace(d)) { domain = d.Trim().Trim('.'); return true; }
        }
      } catch { }
      return false;   // standalone / NAT / workgroup
    }

    internal static List<string> InternalSuffixes() {
      // The case-insensitive set keeps one entry when sources differ only in case, such as
      // Corp.Local and corp.local.
      var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      string j; if (IsDomainJoined(out j) && !string.IsNullOrWhiteSpace(j)) set.Add(j.Trim().Trim('.'));
      try {
        using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters")) {
          string d = key?.GetValue("Domain") as string; if (!string.IsNullOrWhiteSpace(d)) set.Add(d.Trim().Trim('.'));
          string sl = key?.GetValue("SearchList") as string;
          // SearchList is split on commas and spaces, so "a.local, b.local" yields two suffixes.
          if (!string.IsNullOrWhiteSpace(sl)) foreach (var s in sl.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) if (s.Trim().Length > 0) set.Add(s.Trim().Trim('.'));
        }
      } catch { }
      try {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
          if (nic.OperationalStatus != OperationalStatus.Up) continue;
          string ds = null; try { ds = nic.GetIPProperties().DnsSuffix; } catch { }
          if (!string.IsNullOrWhiteSpace(ds)) set.Add(ds.Trim().Trim('.'));
        }
      } catch { }
      // Entry order follows the HashSet, which does not promise any particular order.
      return new List<string>(set);
    }
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetJoinInformation(string server, out IntPtr name, out int bufferType);
    [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(IntPtr buffer);
    private const int NetSetupDomainName = 3;
  }
}
