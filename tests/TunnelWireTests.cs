/*
 * Pins down the wire formats and the replay rule. A hello is a plain type byte, two length bytes
 * and the ASCII ticket. A sealed packet is a 25-byte header, the ciphertext and a 16-byte tag, and
 * any change to it makes the whole packet fail. Keys are decoded from base64url without padding.
 * The window accepts each positive sequence once, within 1024 of the highest seen. The shared
 * ticket, key and tunnel id feed the hello and sealed tests.
 */
using System.Text;

namespace Velvazo.TunnelProtocol.Tests;

public class TunnelWireTests
{
    /// <summary>
    /// Exactly 32 ASCII characters, so the length bytes read 0, 32.
    /// </summary>
    private const string Ticket = "relay-ticket-0123456789abcdefghi";
    /// <summary>
    /// The bytes 0 to 31 make a fixed 32-byte key, and the 31-byte slice of it is refused.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
    private static readonly Guid TunnelId = Guid.NewGuid();

    [Fact]
    public void Hello_BuildsPlainPacketAndParsesTicketBack()
    {
        var packet = TunnelWire.BuildHello(Ticket);

        // Type byte 1 for Hello, then the ticket length 32 as the bytes 0, 32, then the ticket
        // itself.
        Assert.Equal(new byte[] { 1, 0, 32 }.Concat(Encoding.ASCII.GetBytes(Ticket)), packet);
        Assert.True(TunnelWire.TryParseHello(packet, out var ticket));
        Assert.Equal(Ticket, ticket);
    }

    [Theory]
    [InlineData(31)]
    [InlineData(16385)]
    public void Hello_RefusesTicketOutOfRange(int length)
    {
        // Lengths 31 and 16385 are both refused, while the shared 32-character ticket is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => TunnelWire.BuildHello(new string('t', length)));
    }

    [Fact]
    public void Hello_ParseRefusesShortPacketOtherTypeAndWrongLength()
    {
        var packet = TunnelWire.BuildHello(Ticket);
        // Keeps 3 header bytes plus 31 ticket bytes and sets the length to 31 to match them, so
        // only the short ticket can cause the refusal.
        var shortPacket = packet[..34];
        shortPacket[2] = 31;
        var otherType = (byte[])packet.Clone();
        otherType[0] = (byte)TunnelPacketType.HelloAck;
        var wrongLength = (byte[])packet.Clone();
        // Claims 33 ticket bytes while only 32 follow.
        wrongLength[2] = 33;

        Assert.False(TunnelWire.TryParseHello(shortPacket, out _));
        Assert.False(TunnelWire.TryParseHello(otherType, out _));
        Assert.False(TunnelWire.TryParseHello(wrongLength, out _));
    }

    [Fact]
    public void Sealed_RoundTripsTypeTunnelIdSequenceAndPlaintext()
    {
        var packet = TunnelWire.Encrypt(TunnelPacketType.ClientData, TunnelId, 7, "data"u8, Key);

        // A 25-byte header (1 type byte, 16 tunnel id bytes, 8 sequence bytes), 4 ciphertext bytes
        // for "data" and a 16-byte tag.
        Assert.Equal(25 + 4 + 16, packet.Length);
        Assert.True(TunnelWire.TryDecrypt(packet, Key, out var type, out var tunnelId, out var sequence, out var plaintext));
        Assert.Equal(TunnelPacketType.ClientData, type);
        Assert.Equal(TunnelId, tunnelId);
        Assert.Equal(7UL, sequence);
        Assert.Equal("data"u8.ToArray(), plaintext);
    }

    [Fact]
    public void Sealed_EncryptRefusesHelloAndWrongKeyLength()
    {
        // Hello exists only as a plain packet, so Encrypt refuses it; the second call is refused
        // only because its key is 31 bytes.
        Assert.Throws<ArgumentException>(() => TunnelWire.Encrypt(TunnelPacketType.Hello, TunnelId, 1, "data"u8, Key));
        Assert.Throws<ArgumentException>(() => TunnelWire.Encrypt(TunnelPacketType.Ping, TunnelId, 1, "data"u8, Key[..31]));
    }

    [Fact]
    public void Sealed_EmptyPlaintextIsTheShortestPacket()
    {
        var packet = TunnelWire.Encrypt(TunnelPacketType.Ping, TunnelId, 1, [], Key);

        // 25 + 0 + 16 = 41 bytes; with one byte fewer, the packet cannot hold both the header and
        // the tag.
        Assert.Equal(41, packet.Length);
        Assert.True(TunnelWire.TryDecrypt(packet, Key, out var type, out _, out _, out var plaintext));
        Assert.Equal(TunnelPacketType.Ping, type);
        Assert.Empty(plaintext);
        Assert.False(TunnelWire.TryDecrypt(packet[..40], Key, out _, out _, out _, out _));
    }

    [Fact]
    public void Sealed_DecryptRefusesUndefinedTypeAndHello()
    {
        // Encrypt seals the cast value 7 without complaint, and TryDecrypt is the call that
        // refuses it.
        var undefined = TunnelWire.Encrypt((TunnelPacketType)7, TunnelId, 7, "data"u8, Key);
        var hello = TunnelWire.Encrypt(TunnelPacketType.ClientData, TunnelId, 7, "data"u8, Key);
        // Sets the type byte to Hello after sealing, which a sealed packet must never carry.
        hello[0] = (byte)TunnelPacketType.Hello;

        Assert.False(TunnelWire.TryDecrypt(undefined, Key, out _, out _, out _, out var plaintext));
        // A refused packet gives an empty plaintext, not null.
        Assert.Empty(plaintext);
        Assert.False(TunnelWire.TryDecrypt(hello, Key, out _, out _, out _, out plaintext));
        Assert.Empty(plaintext);
    }

    [Fact]
    public void Sealed_WrongKeyOrAnyChangedByteFailsWithEmptyPlaintext()
    {
        var packet = TunnelWire.Encrypt(TunnelPacketType.ServerData, TunnelId, 7, "data"u8, Key);
        var otherKey = (byte[])Key.Clone();
        otherKey[0] ^= 1;

        Assert.False(TunnelWire.TryDecrypt(packet, otherKey, out _, out _, out _, out var plaintext));
        Assert.Empty(plaintext);
        // Type, first tunnel id byte, last sequence byte, ciphertext and tag.
        foreach (var index in new[] { 0, 1, 24, 25, 44 })
        {
            var changed = (byte[])packet.Clone();
            // The header is sent unencrypted, yet flipping a bit of it still fails, so the type,
            // tunnel id and sequence are authenticated along with the ciphertext.
            changed[index] ^= 1;
            Assert.False(TunnelWire.TryDecrypt(changed, Key, out _, out _, out _, out plaintext));
            Assert.Empty(plaintext);
        }
    }

    [Fact]
    public void Keys_DecodeUrlAlphabetWithoutPadding()
    {
        // '-' and '_' stand for 62 and 63; the three characters give 18 bits, which hold two whole
        // bytes.
        Assert.Equal(new byte[] { 0xfb, 0xff }, TunnelWire.Base64UrlDecode("-_8"));
        Assert.Equal(new byte[] { 0xfb, 0xff, 0xbf }, TunnelWire.Base64UrlDecode("-_-_"));
        // Five characters leave a remainder of one character, which no byte count can produce.
        Assert.Throws<FormatException>(() => TunnelWire.Base64UrlDecode("AAAAA"));
    }

    [Fact]
    public void Window_AcceptsEachSequenceOnce()
    {
        var window = new SequenceWindow();

        Assert.True(window.Accept(1));
        Assert.True(window.Accept(2));
        // 1 is below the highest number seen, but it is refused because it was already accepted.
        Assert.False(window.Accept(1));
    }

    [Fact]
    public void Window_RefusesZeroAndNumbersMoreThan1024BelowTheHighest()
    {
        var window = new SequenceWindow();

        Assert.False(window.Accept(0));
        Assert.True(window.Accept(2000));
        // 2000 - 976 = 1024, which is still inside the window; 975 is 1025 below the highest and
        // is refused.
        Assert.True(window.Accept(976));
        Assert.False(window.Accept(975));
    }

    [Fact]
    public void Window_StillRefusesRepeatsInsideTheWindowAfterPruning()
    {
        var window = new SequenceWindow();
        // After 1 to 2049 the highest is 2049, so older entries can be dropped, but 1025 (exactly
        // 1024 below) must still be remembered as seen.
        for (ulong sequence = 1; sequence <= 2049; sequence++) Assert.True(window.Accept(sequence));

        Assert.False(window.Accept(1025));
    }
}
