using System.Buffers.Binary;
using System.Net;
using System.Xml.Linq;
using WeltaRio;
using Xunit;

public class VoiceRulesTests
{
  static readonly Settings Local = new("C:\\Game", "C:\\Game\\WeltaRio\\client\\mumble.exe", new string('a', 64), "127.0.0.1", 64738, new string('b', 64));

  [Fact]
  public void JoinUrlCarriesTicketUserAndChannel()
  {
    string ticket = new('T', 43);
    Assert.Equal($"mumble://v7:{ticket}@127.0.0.1:64738/Party%2042?version=1.2.0", Wire.JoinUrl(Local, Wire.Parse($"JOIN|{ticket}|v7|party:42|1060", 1000)));
    Assert.Equal("Polis Sparta", Wire.ChannelPath("polis:sparta"));
    Assert.Equal("World", Wire.ChannelPath("world"));
    Assert.Throws<InvalidDataException>(() => Wire.ChannelPath("party:0"));
    Assert.Throws<InvalidDataException>(() => Wire.Parse($"JOIN|{ticket}|v7|world|1121", 1000));
  }

  [Fact]
  public void MayTalkNeedsAFreshStateAndEveryPermission()
  {
    Assert.True(Wire.MayTalk(true, false, false, true, true, 995, 1000, 0));
    Assert.False(Wire.MayTalk(true, true, false, true, true, 995, 1000, 0));
    Assert.False(Wire.MayTalk(true, false, false, false, true, 995, 1000, 0));
    Assert.False(Wire.MayTalk(true, false, false, true, true, 989, 1000, 0));
    Assert.False(Wire.MayTalk(true, false, false, true, true, 1001, 1000, 0));
    Assert.False(Wire.MayTalk(true, false, false, true, true, 995, 1000, 1000));
  }

  [Fact]
  public void NativeConnectedChecksTheReplyAndItsIdentity()
  {
    static XElement Reply(string? href, string succeeded = "true") => new("reply", new XElement("succeeded", succeeded), href is null ? null : new XElement("href", href));
    Assert.True(Wire.NativeConnected(Reply("mumble://v7@127.0.0.1:64738/World?version=1.2.0"), Local, "v7"));
    Assert.False(Wire.NativeConnected(Reply(null), Local, "v7"));
    Assert.False(Wire.NativeConnected(Reply(""), Local, "v7"));
    Assert.True(Wire.NativeConnected(Reply(""), Local, "v7", emptyHrefProof: true));
    Assert.Throws<InvalidDataException>(() => Wire.NativeConnected(Reply("mumble://v8@127.0.0.1:64738/World"), Local, "v7"));
    Assert.Throws<IOException>(() => Wire.NativeConnected(Reply(null, "false"), Local, "v7"));
  }

  [Fact]
  public void ContainsEstablishedFindsOnlyTheOwnedEstablishedRow()
  {
    byte[] table = new byte[4 + 2 * 24];
    BinaryPrimitives.WriteUInt32LittleEndian(table, 2);
    void Row(int index, uint state, int pid, ushort port)
    {
      Span<byte> row = table.AsSpan(4 + index * 24, 24);
      BinaryPrimitives.WriteUInt32LittleEndian(row, state);
      new byte[] { 127, 0, 0, 1 }.CopyTo(row[12..]);
      BinaryPrimitives.WriteUInt16BigEndian(row[16..], port);
      BinaryPrimitives.WriteInt32LittleEndian(row[20..], pid);
    }
    Row(0, 2, 40, 64738);
    Row(1, 5, 41, 64738);
    Assert.True(NativeTcp.ContainsEstablished(table, 41, IPAddress.Loopback, 64738));
    Assert.False(NativeTcp.ContainsEstablished(table, 40, IPAddress.Loopback, 64738));
    Assert.False(NativeTcp.ContainsEstablished(table, 41, IPAddress.Loopback, 64739));
    Assert.False(NativeTcp.ContainsEstablished(table, 41, IPAddress.Parse("127.0.0.2"), 64738));
    BinaryPrimitives.WriteUInt32LittleEndian(table, 3);
    Assert.False(NativeTcp.ContainsEstablished(table, 41, IPAddress.Loopback, 64738));
  }
}
