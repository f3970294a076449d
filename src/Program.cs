namespace BrateLin.WebProtect {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Threading;

  /// <summary>
  /// The start: reads the data folder (first argument, else the program's own folder), runs the
  /// proxy on 127.0.0.1:53, points the adapters at it, and on Ctrl+C undoes all of that.
  /// </summary>
  internal static class Program {
    private static void Main(string[] args) {
      string dataDir = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
      // The status feed: one console line an event.
      Action<string> log = s => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);

      // settings.txt: key=value lines, # comments.
      var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      string settingsPath = Path.Combine(dataDir, "settings.txt");
      if (File.Exists(settingsPath)) {
        foreach (string raw in File.ReadAllLines(settingsPath)) {
          string line = raw.Trim();
          int eq = line.IndexOf('=');
          if (line.StartsWith("#") || eq < 0) continue;
          settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
      }
      string value;

      DnsSwitch.CaptureUpstream(dataDir, log);
      string upstreamPath = Path.Combine(dataDir, "upstream-dns.txt");
      // The captured file wins; the upstream setting counts only when that file is absent.
      string upstream = File.Exists(upstreamPath) ? File.ReadAllText(upstreamPath).Trim() : (settings.TryGetValue("upstream", out value) ? value : null);

      var blocklist = new DomainMatcher();
      var proxy = new DnsProxy(blocklist, IPAddress.Parse(upstream));
      // Only the text true, in any case, turns SafeSearch on; a missing key or any other value
      // leaves it off.
      proxy.SafeSearchEnabled = settings.TryGetValue("safesearch", out value) && value.Equals("true", StringComparison.OrdinalIgnoreCase);
      if (settings.TryGetValue("fallback", out value))
        proxy.FallbackResolvers = Array.ConvertAll(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), s => new IPEndPoint(IPAddress.Parse(s), 53));
      proxy.InternalSuffixes = DomainInfo.InternalSuffixes().ToArray();
      proxy.OnBlock += (name, client, category) => log("[block] " + name + " from " + client + " (" + category + ")");
      proxy.OnError += s => log("[error] " + s);

      string cachePath = Path.Combine(dataDir, "dns-cache.bin");
      proxy.LoadCache(cachePath);
      proxy.Start(IPAddress.Loopback, 53);
      log("[dns] listening on 127.0.0.1:53, upstream " + upstream + ", internal suffixes: " + string.Join(",", proxy.InternalSuffixes));
      blocklist.Load(Path.Combine(dataDir, "blocklist.txt"));
      // This is set only after Load. Until then the proxy relays every query unfiltered, as the
      // filtering-gate test checks.
      proxy.FilteringReady = true;
      DnsSwitch.PointAdapters(log);

      var stop = new ManualResetEvent(false);
      // Setting Cancel to true keeps Ctrl+C from ending the process, so the cleanup after WaitOne
      // still runs.
      Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
      stop.WaitOne();

      proxy.Stop();
      proxy.SaveCache(cachePath);
      DnsSwitch.Restore(log);
      log("[dns] stopped: queries=" + proxy.Queries + " blocked=" + proxy.Blocked + " forwarded=" + proxy.Forwarded
          + " cloudBlocked=" + proxy.CloudBlocked + " forwardFails=" + proxy.ForwardFails + " fallbackUses=" + proxy.FallbackUses
          + " cacheServed=" + proxy.CacheServed + " lastResolverOk=" + proxy.LastResolverOk);
    }
  }
}
