/*
 * Calls the pieces the proxy relies on directly, without sockets: DnsPacket parsing and reply
 * building, DomainMatcher's covering rule, SafeSearch's name table and DnsProxy.IsInternalName.
 */
namespace BrateLin.WebProtect.Tests {
  using System.IO;
  using System.Net;
  using Xunit;
  using static TestDns;

  /// <summary>The rules the jobs rest on: the wire format, the blocklist, SafeSearch's names, internal names.</summary>
  public class RuleTests {
    [Fact]
    public void DnsPacket_ReadsTheFirstQuestion_AndRejectsMalformedPackets() {
      byte[] q = Query(1, "Www.Example.com", 28);
      Assert.Equal("Www.Example.com", DnsPacket.TryReadFirstQName(q, q.Length));
      Assert.Equal(28, DnsPacket.TryReadFirstQType(q, q.Length));
      // An empty name is the root alone: 12 header bytes, one zero byte and 4 bytes of type and
      // class make 17. The result is "", not null.
      Assert.Equal("", DnsPacket.TryReadFirstQName(Query(1, "", 2), 17));

      Assert.Null(DnsPacket.TryReadFirstQName(q, 11));                     // short header
      // q is 33 bytes long. At len 20 the second label, of length 7 at offset 16, would end at 24.
      Assert.Null(DnsPacket.TryReadFirstQName(q, 20));                     // label runs past len
      // At len 30 the name ends at 29, but the type needs bytes up to 31. The NXDOMAIN reply also
      // needs the class, which runs to 33.
      Assert.Equal(0, DnsPacket.TryReadFirstQType(q, q.Length - 3));       // type cut off
      Assert.Equal(0, DnsPacket.MakeNxDomainReply(q, q.Length - 3));
      byte[] noQuestion = (byte[])q.Clone(); noQuestion[5] = 0;
      Assert.Null(DnsPacket.TryReadFirstQName(noQuestion, q.Length));
      // 0xC0 in a length byte marks a compression pointer, which the reader refuses.
      byte[] pointer = (byte[])q.Clone(); pointer[12] = 0xC0; pointer[13] = 0x0C;
      Assert.Null(DnsPacket.TryReadFirstQName(pointer, q.Length));
    }

    [Fact]
    public void DnsPacket_NxDomainReply_KeepsIdOpcodeAndRd_AndCutsAllAfterTheQuestion() {
      byte[] q = Query(0xABCD, "ads.example", 1);
      int questionEnd = q.Length;
      // RD was 0x01, and 0x10 sets the opcode field to 2. So the reply's flags byte is 0x80 |
      // (0x11 & 0x79) = 0x91, and the next byte is 0x80 | 3 = 0x83.
      q[2] |= 0x10;                                            // opcode 2
      var withOpt = new byte[q.Length + 11];
      q.CopyTo(withOpt, 0);
      withOpt[11] = 1;                                         // ARCOUNT 1: an EDNS OPT record follows
      // Eleven bytes with type 41 at offset 2 form an OPT record. The reply ends at the question,
      // and ARCOUNT becomes 0.
      withOpt[q.Length + 2] = 41;
      int n = DnsPacket.MakeNxDomainReply(withOpt, withOpt.Length);
      Assert.Equal(questionEnd, n);
      Assert.Equal(new byte[] { 0xAB, 0xCD, 0x91, 0x83, 0, 1, 0, 0, 0, 0, 0, 0 }, withOpt[..12]);
    }

    [Fact]
    public void DomainMatcher_CoversADomainAndNamesUnderIt_MostSpecificDecides() {
      string path = Path.GetTempFileName();
      File.WriteAllText(path, "# comment\n\nads.example ads   # inline\nok.ads.example allow\nbad.ok.ads.example malware\nFriends.Test allow\n");
      var m = new DomainMatcher();
      m.Load(path);
      Assert.Equal("ads", m.MatchCategory("ads.example"));
      Assert.Equal("ads", m.MatchCategory("X.Ads.Example."));
      // Matching strips whole labels, so xads.example never reaches ads.example, and the unlisted
      // parent example is not covered.
      Assert.Null(m.MatchCategory("xads.example"));
      Assert.Null(m.MatchCategory("example"));
      Assert.Null(m.MatchCategory("www.ok.ads.example"));
      Assert.True(m.IsAllowed("www.ok.ads.example"));
      // The deeper malware line beats the allow line above it.
      Assert.Equal("malware", m.MatchCategory("bad.ok.ads.example"));
      Assert.False(m.IsAllowed("bad.ok.ads.example"));
      Assert.True(m.IsAllowed("friends.test."));
      Assert.False(m.IsAllowed("other.test"));
      // The # line was skipped, so comment was never loaded as a domain.
      Assert.Null(m.MatchCategory("comment"));
    }

    [Fact]
    public void SafeSearch_RewritesOnlyTheListedNames() {
      IPAddress ip;
      Assert.True(SafeSearch.TryGetIp("WWW.Bing.com.", out ip));
      Assert.Equal("204.79.197.220", ip.ToString());
      Assert.True(SafeSearch.TryGetIp("youtubei.googleapis.com", out ip));
      Assert.Equal("216.239.38.120", ip.ToString());
      Assert.False(SafeSearch.TryGetIp("mail.google.com", out ip));
      Assert.False(SafeSearch.TryGetIp("notgoogle.com", out ip));
    }

    [Fact]
    public void IsInternalName_SingleLabelsAndNamesUnderASuffix() {
      var proxy = new DnsProxy(new DomainMatcher(), IPAddress.Loopback);
      // With no suffix configured, even a single label is not internal.
      Assert.False(proxy.IsInternalName("printer"));           // no suffix configured
      proxy.InternalSuffixes = new[] { "corp.example" };
      Assert.True(proxy.IsInternalName("printer"));
      Assert.True(proxy.IsInternalName("Host.Corp.Example."));
      Assert.True(proxy.IsInternalName("corp.example"));
      Assert.False(proxy.IsInternalName("xcorp.example"));
      // A suffix matches only at a label boundary and only at the end of the name.
      Assert.False(proxy.IsInternalName("corp.example.com"));
    }
  }
}
