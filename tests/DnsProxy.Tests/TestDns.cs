namespace BrateLin.WebProtect.Tests {
  using System;
  using System.Collections.Concurrent;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;
  using Xunit;

  /// <summary>A resolver inside the test: answers every query with an A record, or stays silent.</summary>
  internal sealed class FakeResolver : IDisposable {
    private readonly UdpClient _sock;
    public volatile bool Answering;
    /// <summary>Before each answer, sends another address from another sender, then the answer with another id.</summary>
    public volatile bool StrayFirst;
    public readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();
    public byte[] LastReply;

    public FakeResolver(IPEndPoint at, bool answering) {
      Answering = answering;
      _sock = new UdpClient(at);
      new Thread(() => {
        try {
          while (true) {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] q = _sock.Receive(ref from);
            // On Linux a proxy that a test stopped may forward an empty datagram from its closed listener.
            if (q.Length == 0) continue;
            Seen.Enqueue(DnsPacket.TryReadFirstQName(q, q.Length));
            if (!Answering) continue;
            var reply = new byte[q.Length + 32];
            int n = DnsPacket.MakeARecordReply(q, q.Length, new byte[] { 192, 0, 2, 1 }, reply);
            Array.Resize(ref reply, n);
            if (StrayFirst) {
              reply[n - 1] ^= 0xFF;
              using (var other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.23"), 0))) other.Send(reply, n, from);
              reply[n - 1] ^= 0xFF; reply[0] ^= 0xFF; _sock.Send(reply, n, from); reply[0] ^= 0xFF;
            }
            LastReply = reply;
            _sock.Send(reply, n, from);
          }
        } catch (Exception) { }
      }) { IsBackground = true }.Start();
    }

    public void Dispose() { _sock.Close(); }
  }

  internal static class TestDns {
    private static int _nextPort = 15300;

    // A stopped proxy may still forward an empty datagram (see FakeResolver) and hold pool threads
    // for seconds on it; two cores start the pool with two threads, so it starts wider.
    static TestDns() { ThreadPool.SetMinThreads(32, 32); }

    /// <summary>A query for one name and type, with RD set.</summary>
    public static byte[] Query(ushort id, string name, ushort type) {
      var ms = new MemoryStream();
      ms.Write(new byte[] { (byte)(id >> 8), (byte)id, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
      foreach (string label in name.Split('.', StringSplitOptions.RemoveEmptyEntries)) {
        ms.WriteByte((byte)label.Length);
        ms.Write(Encoding.ASCII.GetBytes(label));
      }
      ms.Write(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
      return ms.ToArray();
    }

    /// <summary>
    /// Joins a proxy as Program does: the matcher, the proxy, Start, then the blocklist and
    /// FilteringReady. Fallbacks are none unless setup gives loopback fakes.
    /// </summary>
    public static DnsProxy Start(string upstream, string blocklist, out int port, Action<DnsProxy> setup = null, bool ready = true) {
      var matcher = new DomainMatcher();
      var proxy = new DnsProxy(matcher, IPAddress.Parse(upstream));
      proxy.FallbackResolvers = new IPEndPoint[0];
      setup?.Invoke(proxy);
      port = Interlocked.Increment(ref _nextPort);
      proxy.Start(IPAddress.Loopback, port);
      string path = Path.GetTempFileName();
      File.WriteAllText(path, blocklist);
      matcher.Load(path);
      proxy.FilteringReady = ready;
      return proxy;
    }

    /// <summary>Sends a query to the proxy and returns its reply, or null when none comes in time.</summary>
    public static byte[] Ask(int port, byte[] query, int timeoutMs = 1000) {
      using (var c = new UdpClient()) {
        c.Client.ReceiveTimeout = timeoutMs;
        c.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, port));
        var from = new IPEndPoint(IPAddress.Any, 0);
        try { return c.Receive(ref from); } catch (SocketException) { return null; }
      }
    }

    public static int Rcode(byte[] reply) { return reply[3] & 0x0F; }
    public static int AnCount(byte[] reply) { return (reply[6] << 8) | reply[7]; }

    /// <summary>Counters and events move just after the reply is sent, so they are awaited.</summary>
    public static void Eventually(Func<bool> condition) {
      Assert.True(SpinWait.SpinUntil(condition, 2000));
    }
  }
}
