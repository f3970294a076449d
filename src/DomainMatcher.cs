namespace BrateLin.WebProtect {
  using System;
  using System.Collections.Generic;
  using System.IO;

  /// <summary>
  /// The blocklist: domains with their category, each covering the domain and every name under
  /// it. The category "allow" lets a domain through. The most specific listed domain decides.
  /// </summary>
  public sealed class DomainMatcher {
    private readonly Dictionary<string, string> _rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads "domain category" lines; blank lines and # comments are skipped.</summary>
    public void Load(string path) {
      foreach (string raw in File.ReadAllLines(path)) {
        int hash = raw.IndexOf('#');
        string[] parts = (hash < 0 ? raw : raw.Substring(0, hash)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) continue;
        _rules[parts[0].TrimEnd('.')] = parts.Length > 1 ? parts[1] : "blocked";
      }
    }

    /// <summary>The category of the most specific listed domain that covers name, or null.</summary>
    private string Find(string name) {
      string q = (name ?? "").TrimEnd('.');
      while (q.Length > 0) {
        string category;
        if (_rules.TryGetValue(q, out category)) return category;
        int dot = q.IndexOf('.');
        if (dot < 0) break;
        q = q.Substring(dot + 1);
      }
      return null;
    }

    /// <summary>The category that blocks name, or null when it is allowed or not listed.</summary>
    public string MatchCategory(string name) {
      string category = Find(name);
      return IsAllow(category) ? null : category;
    }

    public bool IsAllowed(string name) {
      return IsAllow(Find(name));
    }

    private static bool IsAllow(string category) {
      return string.Equals(category, "allow", StringComparison.OrdinalIgnoreCase);
    }
  }
}
