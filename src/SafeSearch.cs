/*
 * Maps a few search engine names to their SafeSearch addresses, so the proxy can answer those
 * names itself. A lookup is an exact, case-insensitive match after trailing dots are stripped,
 * with no walk up to parent domains.
 */
namespace BrateLin.WebProtect {
  using System;
  using System.Collections.Generic;
  using System.Net;

  /// <summary>
  /// The search engines' SafeSearch addresses: forcesafesearch.google.com, restrict.youtube.com
  /// and strict.bing.com. Only these exact names are rewritten, so mail.google.com is not.
  /// </summary>
  internal static class SafeSearch {
    private static readonly IPAddress Google = IPAddress.Parse("216.239.38.120");
    private static readonly IPAddress YouTube = IPAddress.Parse("216.239.38.120");
    private static readonly IPAddress Bing = IPAddress.Parse("204.79.197.220");

    private static readonly Dictionary<string, IPAddress> Names = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase) {
      { "google.com", Google }, { "www.google.com", Google },
      { "www.youtube.com", YouTube }, { "m.youtube.com", YouTube }, { "youtubei.googleapis.com", YouTube },
      { "youtube.googleapis.com", YouTube }, { "www.youtube-nocookie.com", YouTube },
      { "bing.com", Bing }, { "www.bing.com", Bing },
    };

    internal static bool TryGetIp(string qname, out IPAddress ip) {
      ip = null;
      return qname != null && Names.TryGetValue(qname.TrimEnd('.'), out ip);
    }
  }
}
