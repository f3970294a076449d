namespace BrateLin.WebProtect {
  using System.Text;

  /// <summary>
  /// The few pieces of the DNS wire format (RFC 1035) the proxy needs: reading the first question
  /// and building NXDOMAIN, empty and single-A replies to it. Every reader returns null or 0 for a
  /// packet it cannot parse, so the caller forwards such a packet untouched.
  /// </summary>
  internal static class DnsPacket {
    private const int HeaderLen = 12;

    /// <summary>
    /// Walks the first question's name. Returns the offset just past its terminating zero byte, or
    /// -1 when the header is short, QDCOUNT is 0, a label runs past len or a label is a compression
    /// pointer. Appends the labels, dot-joined, to name when it is given.
    /// </summary>
    private static int NameEnd(byte[] buf, int len, StringBuilder name) {
      if (buf == null || len < HeaderLen || len > buf.Length) return -1;
      if (((buf[4] << 8) | buf[5]) == 0) return -1;
      int pos = HeaderLen;
      while (true) {
        if (pos >= len) return -1;
        int l = buf[pos];
        if (l == 0) return pos + 1;
        if ((l & 0xC0) != 0 || pos + 1 + l > len) return -1;
        if (name != null) {
          if (name.Length > 0) name.Append('.');
          name.Append(Encoding.ASCII.GetString(buf, pos + 1, l));
        }
        pos += 1 + l;
      }
    }

    internal static string TryReadFirstQName(byte[] buf, int len) {
      var sb = new StringBuilder();
      return NameEnd(buf, len, sb) < 0 ? null : sb.ToString();
    }

    internal static ushort TryReadFirstQType(byte[] buf, int len) {
      int p = NameEnd(buf, len, null);
      if (p < 0 || p + 2 > len) return 0;
      return (ushort)((buf[p] << 8) | buf[p + 1]);
    }

    /// <summary>
    /// Writes into dst the reply header and the first question of req (dst may be req itself):
    /// QR and RA set, id, opcode and RD kept, the given RCODE, one question and no records.
    /// Returns the length so far, or 0 when req's question cannot be read.
    /// </summary>
    private static int ReplyHeader(byte[] req, int len, byte[] dst, int rcode) {
      int p = NameEnd(req, len, null);
      int end = p + 4;   // QTYPE and QCLASS follow the name
      if (p < 0 || end > len || end > dst.Length) return 0;
      if (dst != req) System.Array.Copy(req, dst, end);
      dst[2] = (byte)(0x80 | (req[2] & 0x79));
      dst[3] = (byte)(0x80 | rcode);
      dst[4] = 0; dst[5] = 1;
      for (int i = 6; i < HeaderLen; i++) dst[i] = 0;
      return end;
    }

    internal static int MakeNxDomainReply(byte[] req, int len) {
      return ReplyHeader(req, len, req, 3);
    }

    internal static int MakeEmptyReply(byte[] req, int len, byte[] buf) {
      return ReplyHeader(req, len, buf, 0);
    }

    /// <summary>The empty reply plus one A record for the question's name, with a 300 s TTL.</summary>
    internal static int MakeARecordReply(byte[] req, int len, byte[] ip, byte[] buf) {
      int n = ReplyHeader(req, len, buf, 0);
      if (n == 0 || ip == null || ip.Length != 4 || n + 16 > buf.Length) return 0;
      byte[] answer = { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0x01, 0x2C, 0, 4 };
      System.Array.Copy(answer, 0, buf, n, answer.Length);
      System.Array.Copy(ip, 0, buf, n + answer.Length, 4);
      buf[7] = 1;   // ANCOUNT
      return n + 16;
    }
  }
}
