namespace BrateLin.WebProtect {
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;

  /// <summary>
  /// Local DNS proxy. Listens on the given loopback address (UDP, plus IPv6 loopback when available).
  /// For each query, checks the name against the blocklist. Blocked names get an instant NXDOMAIN.
  /// Everything else is forwarded to the upstream resolver.
  /// </summary>
  public sealed class DnsProxy {
    /// <summary>
    /// Consulted only after FilteringReady is set; before that every query is forwarded without a
    /// lookup.
    /// </summary>
    private readonly DomainMatcher _blocklist;
    private readonly IPEndPoint _upstream;
    private UdpClient _listener;
    private UdpClient _listener6;
    private bool _running;

    public bool SafeSearchEnabled;
    public volatile bool FilteringReady;
    public long Queries;
    public long Blocked;
    public long Forwarded;
    public long CloudBlocked;
    public long ForwardFails;
    public long FallbackUses;
    public System.DateTime LastForwardOkUtc = System.DateTime.MinValue;
    public string LastResolverOk = "";
    /// <summary>Internal AD DNS suffixes. Bare single-label queries also use DC DNS. Never forwarded to public internet.</summary>
    public string[] InternalSuffixes = new string[0];
    /// <summary>
    /// A single-label name counts as internal whenever any suffix is configured. With
    /// "corp.example" set, "printer" and "host.corp.example" match, but "xcorp.example" does not,
    /// because a match needs equality or a preceding dot.
    /// </summary>
    internal bool IsInternalName(string qname) {
      if (InternalSuffixes.Length == 0 || string.IsNullOrEmpty(qname)) return false;
      // Trims the trailing root dot so "host.corp.example." compares like "host.corp.example".
      string q = qname.TrimEnd('.');
      if (q.Length == 0) return false;
      if (q.IndexOf('.') < 0) return true;
      foreach (string suf in InternalSuffixes) {
        if (string.IsNullOrEmpty(suf)) continue;
        if (q.Equals(suf, System.StringComparison.OrdinalIgnoreCase) || q.EndsWith("." + suf, System.StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    /// <summary>Optional cloud-categorisation lookup (returns a category or null). Runs only for names the local list neither blocks nor allows.</summary>
    public System.Func<string, string> CloudCheck;

    /// <summary>Logs block events. Pass a delegate that writes to the app's status feed.</summary>
    public event System.Action<string, IPEndPoint, string> OnBlock;
    public event System.Action<string> OnError;

    // Always-on public fallbacks guarantee resolution when the primary upstream doesn't answer.
    public IPEndPoint[] FallbackResolvers = new IPEndPoint[] {
      new IPEndPoint(IPAddress.Parse("1.1.1.1"), 53),
      new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53),
    };

    // Serve-stale cache: any successful upstream answer is remembered; if EVERY resolver then fails
    // (network blip), we answer from the recent cache instead of going dark. Bounded and age-capped.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CacheEntry> _answerCache =
        new System.Collections.Concurrent.ConcurrentDictionary<string, CacheEntry>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Response is the raw upstream packet. Its first two bytes are overwritten with the current
    /// query's transaction id before it is replayed.
    /// </summary>
    private struct CacheEntry { public byte[] Response; public System.DateTime StoredUtc; }
    private static readonly System.TimeSpan MaxStale = System.TimeSpan.FromHours(1);
    /// <summary>
    /// Counts every cache answer, including the ones that stand in for internal-only lookups after
    /// the domain server fails.
    /// </summary>
    public long CacheServed;   // dashboard telemetry: answers served from cache while resolvers were down

    public DnsProxy(DomainMatcher blocklist, IPAddress upstream) {
      _blocklist = blocklist;
      _upstream = new IPEndPoint(upstream, 53);
    }

    public void Start(IPAddress bindTo, int port) {
      _listener = new UdpClient(new IPEndPoint(bindTo, port));
      _running = true;
      // Dedicated receive thread per socket. Each packet is handled on the thread pool so one slow
      // upstream lookup never stalls everyone else's queries.
      var t = new System.Threading.Thread(ReceiveLoop) { IsBackground = true, Name = "DnsProxy-Recv4" };
      // The IPv4 listener is required, so a bind failure propagates to the caller. The IPv6
      // listener that follows is optional, and its failure leaves _listener6 null.
      t.Start(_listener);
      try {
        _listener6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, port));
        var t6 = new System.Threading.Thread(ReceiveLoop) { IsBackground = true, Name = "DnsProxy-Recv6" };
        t6.Start(_listener6);
      } catch { _listener6 = null; }
    }

    public void Stop() {
      _running = false;
      try { _listener?.Close(); } catch { }
      try { _listener6?.Close(); } catch { }
    }

    /// <summary>
    /// Receive blocks, so _running is rechecked only after a packet arrives or the socket is
    /// closed. Stop relies on Close raising ObjectDisposedException or SocketException to end the
    /// loop.
    /// </summary>
    private void ReceiveLoop(object state) {
      var listener = (UdpClient)state;
      while (_running) {
        try {
          var ep = new IPEndPoint(IPAddress.Any, 0);
          byte[] req = listener.Receive(ref ep);
          System.Threading.Interlocked.Increment(ref Queries);
          // ep is declared inside the loop, so each work item replies to the client that sent
          // that packet.
          System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(req, ep, listener));
        } catch (SocketException) { if (!_running) break; }
        catch (System.ObjectDisposedException) { break; }
        catch (System.Exception ex) { OnError?.Invoke("recv: " + ex.Message); }
      }
    }

    private void Handle(byte[] req, IPEndPoint client, UdpClient listener) {
      try {
        // Until the live filter is fully built, only forward — never decide on an incomplete picture.
        if (!FilteringReady) { ForwardUpstream(req, client, listener); return; }
        // May return null for a packet that cannot be parsed. Such packets skip every rule and are
        // forwarded as they are.
        string qname = DnsPacket.TryReadFirstQName(req, req.Length);

        // Corporate always wins: any query for a known AD internal domain is forwarded straight
        // to the real domain controller DNS — never blocked, never a public-resolver fallback.
        if (qname != null && IsInternalName(qname)) {
          // Internal names are checked before SafeSearch and the blocklist, so an internal name is
          // never blocked or rewritten.
          ForwardUpstream(req, client, listener, internalOnly: true);
          return;
        }

        // SafeSearch first: search-engine names resolve to their safe address.
        System.Net.IPAddress safeIp;
        if (qname != null && SafeSearchEnabled && SafeSearch.TryGetIp(qname, out safeIp)) {
          // Type 28 is AAAA. It gets an empty reply so the client uses only the A record that is
          // built here.
          ushort ssType = DnsPacket.TryReadFirstQType(req, req.Length);
          // The extra 32 bytes leave room for the answer record appended after the question.
          var buf = new byte[req.Length + 32];
          int written = ssType == 28
              ? DnsPacket.MakeEmptyReply(req, req.Length, buf)
              : DnsPacket.MakeARecordReply(req, req.Length, safeIp.GetAddressBytes(), buf);
          if (written > 0) {
            listener.Send(buf, written, client);
            System.Threading.Interlocked.Increment(ref Forwarded);   // served safely, not blocked
            OnBlock?.Invoke(qname, client, "safesearch");
          }
          return;
        }

        if (qname != null) {
          string category = _blocklist.MatchCategory(qname);
          bool cloudHit = false;
          // Cloud categorisation, only when the local list neither blocks nor allows the host.
          if (category == null && CloudCheck != null && !_blocklist.IsAllowed(qname)) {
            category = CloudCheck(qname);
            if (category != null) cloudHit = true;
          }
          if (category != null) {
            // Rewrites req in place into the NXDOMAIN reply, which is why req is the buffer that
            // gets sent.
            int written = DnsPacket.MakeNxDomainReply(req, req.Length);
            if (written > 0) {
              listener.Send(req, written, client);
              System.Threading.Interlocked.Increment(ref Blocked);
              if (cloudHit) System.Threading.Interlocked.Increment(ref CloudBlocked);
              OnBlock?.Invoke(qname, client, category);
            }
            return;
          }
        }
        ForwardUpstream(req, client, listener);
      } catch (System.Exception ex) { OnError?.Invoke("handle: " + ex.Message); }
    }

    private static string CacheKey(byte[] req, int len) {
      try {
        string q = DnsPacket.TryReadFirstQName(req, len);
        if (string.IsNullOrEmpty(q)) return null;
        ushort t = DnsPacket.TryReadFirstQType(req, len);
        // The key combines the lowercased name with the numeric type, for example "example.com|1".
        // This keeps A and AAAA answers apart.
        return q.ToLowerInvariant() + "|" + t.ToString();
      } catch { return null; }
    }

    private void ForwardUpstream(byte[] req, IPEndPoint client, UdpClient listener) { ForwardUpstream(req, client, listener, false); }

    private void ForwardUpstream(byte[] req, IPEndPoint client, UdpClient listener, bool internalOnly) {
      string ck = CacheKey(req, req.Length);
      // The domain server gets 2500 ms and every other resolver 1500 ms. In the worst case a
      // public query waits about 4.5 s before the cache is tried.
      if (TryResolve(_upstream, req, client, internalOnly ? 2500 : 1500, internalOnly ? "internal-dc" : "primary", listener, ck)) return;
      // Internal queries must NEVER leak to public resolvers — if the domain DNS can't
      // answer, that's an error, not a public fallback.
      if (!internalOnly) {
        foreach (var fb in FallbackResolvers) {
          // Skips a fallback that equals the primary, so the same server is not asked twice.
          if (fb.Equals(_upstream)) continue;
          if (TryResolve(fb, req, client, 1500, fb.Address.ToString(), listener, ck)) { System.Threading.Interlocked.Increment(ref FallbackUses); return; }
        }
      }
      // RESILIENCE: every resolver failed (network flap / blip / captive portal) — answer from the
      // recent answer cache instead of going dark. Bounded to MaxStale so a long outage still says NO.
      if (ServeFromCache(ck, req, client, listener)) { System.Threading.Interlocked.Increment(ref CacheServed); return; }
      // Reached only when no resolver answered and the cache had no fresh entry. The client gets
      // no reply and must time out.
      System.Threading.Interlocked.Increment(ref ForwardFails);
      OnError?.Invoke(internalOnly ? "forward(internal): domain DNS " + _upstream.Address + " didn't answer — NOT leaking internal name to public" : "forward: no resolver answered (primary " + _upstream.Address + " + fallbacks all failed, no cache)");
    }

    // Sends one query and RELAYS the real reply (never a locally-made one — so DNSSEC/EDNS/TC semantics stay honest).
    // On any timeout or error it returns false and ForwardUpstream tries the next resolver.
    private bool TryResolve(IPEndPoint resolver, byte[] req, IPEndPoint client, int timeoutMs, string label, UdpClient listener, string cacheKey) {
      try {
        using (var sock = new UdpClient()) {
          // Only a datagram from the resolver with this query's transaction id is relayed as the
          // reply; any other is skipped, and each wait for one lasts at most timeoutMs.
          sock.Client.ReceiveTimeout = timeoutMs;
          sock.Send(req, req.Length, resolver);
          var remote = new IPEndPoint(IPAddress.Any, 0);
          byte[] resp;
          do { resp = sock.Receive(ref remote); } while (!remote.Equals(resolver) || resp.Length < 2 || resp[0] != req[0] || resp[1] != req[1]);
          listener.Send(resp, resp.Length, client);
          System.Threading.Interlocked.Increment(ref Forwarded);
          // These two fields are written without synchronisation from pool threads, so a reader
          // may see the time and label from different writes.
          LastForwardOkUtc = System.DateTime.UtcNow; LastResolverOk = label;
          StoreCache(cacheKey, resp);
          return true;
        }
      } catch { return false; }
    }

    // Only genuine success answers (RCODE 0) are remembered, so the cache can never replay an NXDOMAIN.
    private void StoreCache(string key, byte[] resp) {
      try {
        if (key == null || resp == null || resp.Length < 12) return;
        // The low four bits of byte 3 hold RCODE.
        if ((resp[3] & 0x0F) != 0) return;                       // RCODE != 0 → never cache
        // Bytes 6 and 7 hold ANCOUNT as a big-endian 16-bit value.
        int an = (resp[6] << 8) | resp[7];
        if (an <= 0) return;                                     // no answers (e.g. NODATA) → skip
        // Clearing the whole cache once it passes 6000 entries drops all serve-stale coverage at
        // once.
        if (_answerCache.Count > 6000) _answerCache.Clear();     // crude bound; cheap and adequate here
        // The stored bytes are a copy, so the caller's buffer can change later without affecting
        // the cache.
        _answerCache[key] = new CacheEntry { Response = (byte[])resp.Clone(), StoredUtc = System.DateTime.UtcNow };
      } catch { }
    }

    private bool ServeFromCache(string key, byte[] req, IPEndPoint client, UdpClient listener) {
      try {
        if (key == null) return false;
        CacheEntry e;
        if (!_answerCache.TryGetValue(key, out e)) return false;
        // An entry older than one hour is ignored but not removed.
        if (System.DateTime.UtcNow - e.StoredUtc > MaxStale) return false;
        var resp = (byte[])e.Response.Clone();
        if (resp.Length >= 2 && req.Length >= 2) { resp[0] = req[0]; resp[1] = req[1]; }  // echo this query's transaction id
        listener.Send(resp, resp.Length, client);
        LastForwardOkUtc = System.DateTime.UtcNow; LastResolverOk = "cache";
        OnError?.Invoke("dns-cache: served stale answer for " + (key ?? "?") + " (all resolvers down)");
        return true;
      } catch { return false; }
    }

    // Persists/loads the answer cache so a network outage that survives a reboot/update still resolves
    // ("heal when you can") instead of going dark during that window.
    public void LoadCache(string path) {
      try {
        if (!System.IO.File.Exists(path)) return;
        var now = System.DateTime.UtcNow;
        using (var fs = System.IO.File.OpenRead(path)) using (var br = new System.IO.BinaryReader(fs)) {
          int n = br.ReadInt32();
          // Reads at most 8000 entries, whatever count the file header claims.
          for (int i = 0; i < n && i < 8000; i++) {
            string k = br.ReadString(); long ticks = br.ReadInt64(); int len = br.ReadInt32();
            // Anything outside 0–65535 bytes cannot be a UDP DNS reply. Such a length is treated
            // as corruption, and reading stops.
            if (len < 0 || len > 65535) break;
            byte[] resp = br.ReadBytes(len);
            var t = new System.DateTime(ticks, System.DateTimeKind.Utc);
            if (now - t <= MaxStale) _answerCache[k] = new CacheEntry { Response = resp, StoredUtc = t };
          }
        }
      } catch { /* a stale/corrupt cache file is just ignored */ }
    }
    public void SaveCache(string path) {
      try {
        // Takes a snapshot so the count written to the file matches the entries that follow, even
        // while other threads keep updating the cache.
        var snap = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CacheEntry>>(_answerCache);
        // The file is written to a temporary name and then moved into place, so a crash part-way
        // leaves the previous file or no file, not a partial one.
        string tmp = path + ".tmp";
        using (var fs = System.IO.File.Create(tmp)) using (var bw = new System.IO.BinaryWriter(fs)) {
          bw.Write(snap.Count);
          foreach (var kv in snap) { bw.Write(kv.Key); bw.Write(kv.Value.StoredUtc.Ticks); bw.Write(kv.Value.Response.Length); bw.Write(kv.Value.Response); }
        }
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
        System.IO.File.Move(tmp, path);
      } catch { }
    }
  }
}
