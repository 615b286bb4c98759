using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Bravato.Controller {
/// <summary>
/// The rigs' packet format: JSON in UTF-16LE, zlib-compressed, with the 7 bytes at offsets 2..8
/// XOR-ed with (i+1)*(i+2).
/// </summary>
public static class Wire {
  public static byte[] Encode(Dictionary<string, object> message) {
    var text = Encoding.Unicode.GetBytes(J.Write(message));
    using (var output = new MemoryStream()) {
      output.WriteByte(0x78); output.WriteByte(0x9C);
      using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(text, 0, text.Length);
      var sum = Adler32(text);
      for (var shift = 24; shift >= 0; shift -= 8) output.WriteByte((byte)(sum >> shift));
      var packet = output.ToArray();
      Mask(packet);
      return packet;
    }
  }
  public static Dictionary<string, object> Decode(byte[] packet) {
    var data = (byte[])packet.Clone();
    if (data.Length < 11) throw new InvalidDataException("数据包过短");
    Mask(data);
    if (data[0] != 0x78 || (data[0] * 256 + data[1]) % 31 != 0) throw new InvalidDataException("数据包格式无效");
    byte[] text;
    using (var input = new MemoryStream(data, 2, data.Length - 6))
    using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
    using (var output = new MemoryStream()) { deflate.CopyTo(output); text = output.ToArray(); }
    uint expected = 0;
    for (var i = data.Length - 4; i < data.Length; i++) expected = expected << 8 | data[i];
    if (Adler32(text) != expected) throw new InvalidDataException("数据包校验失败");
    var message = J.Read(Encoding.Unicode.GetString(text)) as Dictionary<string, object>;
    if (message == null) throw new InvalidDataException("数据包内容无效");
    return message;
  }
  static void Mask(byte[] data) { for (var i = 0; i < 7 && i + 2 < data.Length; i++) data[i + 2] ^= (byte)((i + 1) * (i + 2)); }
  static uint Adler32(byte[] data) {
    uint a = 1, b = 0;
    foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
    return b << 16 | a;
  }
}

public static class ClockReply {
  /// <summary>
  /// Answers a Linux rig's clock request (os true, a 32-digit hex nonce) with the UTC instant and
  /// the controller's offset; anything else gets no reply.
  /// </summary>
  public static Dictionary<string, object> Create(Dictionary<string, object> request, DateTimeOffset now) {
    var nonce = J.S(request, "clock_nonce");
    if (!J.B(request, "os") || nonce.Length != 32 || !Array.TrueForAll(nonce.ToCharArray(), Uri.IsHexDigit)) return null;
    return new Dictionary<string, object> {
      { "cmd", "clock" }, { "pcid", J.S(request, "pcid") }, { "clock_nonce", nonce },
      { "utc_ms", now.ToUnixTimeMilliseconds().ToString() }, { "utc_offset_seconds", (int)now.Offset.TotalSeconds }
    };
  }
}

/// <summary>The text shown to a user.</summary>
public static class UserText {
  public static string Log(string message) { return message; }
  public static string Delivery(string text) { return text; }
  public static string Error(Exception error) {
    while ((error is AggregateException || error is System.Reflection.TargetInvocationException) && error.InnerException != null) error = error.InnerException;
    return error.Message;
  }
}
}
