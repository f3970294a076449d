/*
 * Each test starts a proxy through TestDns.Start on its own loopback port and judges it by the
 * reply over UDP and by what the fake resolvers received. Seen lists the names a resolver got, so
 * a name missing from it never left the proxy, and a byte-equal reply shows a relay left
 * unchanged. Counters and events are polled with Eventually.
 */
namespace BrateLin.WebProtect.Tests {
  using System;
  using System.Collections.Concurrent;
  using System.IO;
  using System.Net;
  using Xunit;
  using static TestDns;

  /// <summary>One test a job, over UDP on loopback, with the resolvers faked on 127.0.0.21 and .22.</summary>
  public class ProxyJobTests {
    private static readonly IPEndPoint Upstream = new IPEndPoint(IPAddress.Parse("127.0.0.21"), 53);
    private static readonly IPEndPoint Fallback = new IPEndPoint(IPAddress.Parse("127.0.0.22"), 53);

    [Fact]
    public void Forward_RelaysTheUpstreamsRealReply() {
      using (var up = new FakeResolver(Upstream, true)) {
        int port;
        var proxy = Start("127.0.0.21", "", out port);
        byte[] reply = Ask(port, Query(0x1234, "www.example.test", 1));
        Assert.Equal(up.LastReply, reply);
        Assert.Equal(new[] { "www.example.test" }, up.Seen);
        // LastResolverOk reads primary for the upstream and the address text for a fallback, as
        // the fallback test shows.
        Eventually(() => proxy.Forwarded == 1 && proxy.LastResolverOk == "primary");

        up.StrayFirst = true;   // a datagram from another sender, or with another id, is not the reply
        reply = Ask(port, Query(0x5678, "www.example.test", 1));
        Assert.Equal(up.LastReply, reply);
        proxy.Stop();
      }
    }

    [Fact]
    public void Block_AnswersNxDomainWithTheCategory_AndAllowLetsANameThrough() {
      using (var up = new FakeResolver(Upstream, true)) {
        int port;
        var proxy = Start("127.0.0.21", "ads.example ads\nok.ads.example allow\n", out port);
        string blocked = null;
        proxy.OnBlock += (name, client, category) => blocked = name + " " + category;

        byte[] reply = Ask(port, Query(0x0101, "x.ads.example", 1));
        Assert.Equal(3, Rcode(reply));
        Assert.Equal(new byte[] { 0x01, 0x01 }, reply[..2]);
        Eventually(() => blocked == "x.ads.example ads" && proxy.Blocked == 1);

        reply = Ask(port, Query(0x0202, "ok.ads.example", 1));
        Assert.Equal(up.LastReply, reply);
        // Seen holds only this name, so the blocked x.ads.example was answered without reaching
        // the upstream. The allow line wins here because it is the more specific entry.
        Assert.Equal(new[] { "ok.ads.example" }, up.Seen);
        proxy.Stop();
      }
    }

    [Fact]
    public void SafeSearch_AnswersTheSafeAddress_AndAnEmptyReplyToAaaa() {
      using (var up = new FakeResolver(Upstream, true)) {
        int port;
        var proxy = Start("127.0.0.21", "", out port, p => p.SafeSearchEnabled = true);
        byte[] a = Ask(port, Query(7, "www.google.com", 1));
        Assert.Equal((0, 1), (Rcode(a), AnCount(a)));
        // This is an A reply built by the proxy: RCODE 0, one answer, and the address in the last
        // four bytes.
        Assert.Equal(new byte[] { 216, 239, 38, 120 }, a[^4..]);

        byte[] aaaa = Ask(port, Query(8, "www.youtube.com", 28));
        // Type 28 is AAAA; a listed name gets NOERROR with no records.
        Assert.Equal((0, 0), (Rcode(aaaa), AnCount(aaaa)));

        Ask(port, Query(9, "mail.google.com", 1));
        // Only mail.google.com reached the upstream. The two listed names were answered locally,
        // while a name under google.com that is not listed is forwarded.
        Assert.Equal(new[] { "mail.google.com" }, up.Seen);
        proxy.Stop();
      }
    }

    [Fact]
    public void InternalNames_GoToTheUpstreamOnly_NeverBlockedNorToAFallback() {
      int port;
      var proxy = Start("127.0.0.21", "corp.example ads\n", out port, p => {
        p.InternalSuffixes = new[] { "corp.example" };
        p.FallbackResolvers = new[] { Fallback };
      });
      using (var up = new FakeResolver(Upstream, true)) {
        // host.corp.example is listed as ads, yet it is relayed, because internal names skip the
        // blocklist.
        byte[] reply = Ask(port, Query(1, "host.corp.example", 1));
        Assert.Equal(up.LastReply, reply);
      }
      using (var up = new FakeResolver(Upstream, false))
      using (var fb = new FakeResolver(Fallback, true)) {
        // printer is a single label, which counts as internal once any suffix is set. With the
        // upstream silent, no reply comes within 3.5 s, the fallback is never asked and one
        // forward failure is counted.
        Assert.Null(Ask(port, Query(2, "printer", 1), 3500));
        Assert.Equal(new[] { "printer" }, up.Seen);
        Assert.Empty(fb.Seen);
        Assert.Equal(1, proxy.ForwardFails);
      }
      proxy.Stop();
    }

    [Fact]
    public void Fallback_AnswersWhenTheUpstreamIsSilent() {
      using (var up = new FakeResolver(Upstream, false))
      using (var fb = new FakeResolver(Fallback, true)) {
        int port;
        var proxy = Start("127.0.0.21", "", out port, p => p.FallbackResolvers = new[] { Fallback });
        byte[] reply = Ask(port, Query(3, "www.example.test", 1), 3000);
        Assert.Equal(fb.LastReply, reply);
        // The upstream is still tried first; when it stays silent, the fallback's reply is relayed
        // unchanged.
        Assert.Equal(new[] { "www.example.test" }, up.Seen);
        Eventually(() => proxy.FallbackUses == 1 && proxy.LastResolverOk == "127.0.0.22");
        proxy.Stop();
      }
    }

    [Fact]
    public void ServeStale_ReplaysTheCachedAnswerWithTheNewId_AlsoAfterSaveAndLoad() {
      string cache = Path.GetTempFileName();
      Action<DnsProxy> silentFallback = p => p.FallbackResolvers = new[] { Fallback };
      using (var up = new FakeResolver(Upstream, true))
      using (var fb = new FakeResolver(Fallback, false)) {
        int port;
        var proxy = Start("127.0.0.21", "", out port, silentFallback);
        byte[] fresh = Ask(port, Query(0x1111, "www.example.test", 1));
        up.Answering = false;
        // The first query filled the cache. With both resolvers now silent, the proxy replays the
        // cached answer, so Ask waits up to 4.5 s for it.
        byte[] stale = Ask(port, Query(0x2222, "www.example.test", 1), 4500);
        Assert.Equal(new byte[] { 0x22, 0x22 }, stale[..2]);
        // Everything from byte 2 on matches the fresh reply; only the id is replaced by the new
        // query's 0x2222.
        Assert.Equal(fresh[2..], stale[2..]);
        Eventually(() => proxy.CacheServed == 1);
        proxy.Stop();
        proxy.SaveCache(cache);

        // LoadCache runs in setup, before Start, as it does in Program. The new proxy has no fresh
        // answer, so it must serve the saved one.
        var second = Start("127.0.0.21", "", out port, p => { silentFallback(p); p.LoadCache(cache); });
        stale = Ask(port, Query(0x3333, "www.example.test", 1), 4500);
        Assert.Equal(new byte[] { 0x33, 0x33 }, stale[..2]);
        Assert.Equal(fresh[2..], stale[2..]);
        second.Stop();
      }
    }

    [Fact]
    public void FilteringGate_ForwardsEverythingUnfilteredUntilReady() {
      using (var up = new FakeResolver(Upstream, true)) {
        int port;
        var proxy = Start("127.0.0.21", "ads.example ads\n", out port, ready: false);
        // With FilteringReady false, the listed ads.example is relayed. The flag is read on each
        // query, so setting it makes the next answer NXDOMAIN.
        byte[] reply = Ask(port, Query(4, "ads.example", 1));
        Assert.Equal(up.LastReply, reply);
        proxy.FilteringReady = true;
        Assert.Equal(3, Rcode(Ask(port, Query(5, "ads.example", 1))));
        proxy.Stop();
      }
    }

    [Fact]
    public void CloudCheck_BlocksWhatItCategorises_AndIsNotAskedForAllowedNames() {
      using (var up = new FakeResolver(Upstream, true)) {
        var asked = new ConcurrentQueue<string>();
        string blocked = null;
        int port;
        // CloudCheck receives each name and returns a category to block it, or null to let it
        // through.
        var proxy = Start("127.0.0.21", "good.example allow\n", out port, p => p.CloudCheck = name => {
          asked.Enqueue(name);
          return name == "bad.example" ? "malware" : null;
        });
        proxy.OnBlock += (name, client, category) => blocked = category;

        Assert.Equal(3, Rcode(Ask(port, Query(1, "bad.example", 1))));
        Eventually(() => blocked == "malware" && proxy.CloudBlocked == 1);
        byte[] reply = Ask(port, Query(2, "other.example", 1));
        Assert.Equal(up.LastReply, reply);
        reply = Ask(port, Query(3, "good.example", 1));
        Assert.Equal(up.LastReply, reply);
        // good.example never reaches CloudCheck because the blocklist allows it, and the other two
        // names are asked in query order.
        Assert.Equal(new[] { "bad.example", "other.example" }, asked);
        proxy.Stop();
      }
    }
  }
}
