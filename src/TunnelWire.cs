/*
 * Builds and parses tunnel packets of two kinds. A plaintext Hello carries an ASCII ticket after a
 * big-endian 16-bit length. Every other type is sealed with AES-GCM, and its 25-byte header (type,
 * tunnel id, big-endian sequence) is authenticated as associated data. The nonce comes only from
 * type and sequence, so one key must not seal the same type and sequence twice. SequenceWindow
 * records accepted sequence numbers and refuses repeats and those far below the highest seen.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Velvazo.TunnelProtocol;

/// <summary>
/// TunnelHello در متن واضح فقط ticket را حمل می‌کند.
/// بقیه بسته‌ها با AES-256-GCM محافظت می‌شوند و ۲۵ بایت اولیه به عنوان AAD اعتبارسنجی می‌گردد.
/// </summary>
public static class TunnelWire
{
    private const int EncryptedHeaderSize = 25;
    private const int TunnelIdSize = 16;
    private const int TagSize = 16;

    public static byte[] BuildHello(string relayTicket)
    {
        var ticket = Encoding.ASCII.GetBytes(relayTicket);
        // The ushort cast below cannot overflow because the upper bound is 16384.
        if (ticket.Length is < 32 or > 16384) throw new ArgumentOutOfRangeException(nameof(relayTicket));
        var packet = new byte[3 + ticket.Length];
        packet[0] = (byte)TunnelPacketType.Hello;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(1, 2), (ushort)ticket.Length);
        ticket.CopyTo(packet.AsSpan(3));
        return packet;
    }

    public static bool TryParseHello(ReadOnlySpan<byte> packet, out string relayTicket)
    {
        relayTicket = "";
        // 35 is 1 type byte plus 2 length bytes plus the 32-byte minimum ticket.
        if (packet.Length < 35 || packet[0] != (byte)TunnelPacketType.Hello) return false;
        var ticketLength = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(1, 2));
        // The declared length must cover exactly the rest of the packet, so trailing or missing
        // bytes are refused.
        if (ticketLength != packet.Length - 3) return false;
        relayTicket = Encoding.ASCII.GetString(packet.Slice(3, ticketLength));
        return true;
    }

    public static byte[] Encrypt(TunnelPacketType type, Guid tunnelId, ulong sequence, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key)
    {
        if (type is TunnelPacketType.Hello) throw new ArgumentException("Hello رمزگذاری نمی‌شود", nameof(type));
        if (key.Length != 32) throw new ArgumentException("کلید تونل باید ۳۲ بایت باشد", nameof(key));
        // For example, a 100-byte plaintext yields 25 + 100 + 16 = 141 bytes.
        var packet = new byte[EncryptedHeaderSize + plaintext.Length + TagSize];
        packet[0] = (byte)type;
        // The id bytes use Guid's own byte layout, which the Guid(span) constructor in TryDecrypt
        // reads back.
        tunnelId.TryWriteBytes(packet.AsSpan(1, TunnelIdSize));
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(17, 8), sequence);

        var nonce = BuildNonce(type, sequence);
        Span<byte> ciphertext = packet.AsSpan(EncryptedHeaderSize, plaintext.Length);
        Span<byte> tag = packet.AsSpan(EncryptedHeaderSize + plaintext.Length, TagSize);
        using var aesGcm = new AesGcm(key, TagSize);
        // Passing the header as associated data means any change to type, id or sequence fails the
        // tag check on decrypt.
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, packet.AsSpan(0, EncryptedHeaderSize));
        return packet;
    }

    public static bool TryDecrypt(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> key, out TunnelPacketType type, out Guid tunnelId, out ulong sequence, out byte[] plaintext)
    {
        type = 0; tunnelId = Guid.Empty; sequence = 0; plaintext = Array.Empty<byte>();
        // 41 bytes is header plus tag, so an empty payload is still valid.
        if (packet.Length < EncryptedHeaderSize + TagSize || key.Length != 32) return false;
        type = (TunnelPacketType)packet[0];
        // Unknown type bytes and Hello are rejected before any decryption is attempted.
        if (!Enum.IsDefined(typeof(TunnelPacketType), type) || type is TunnelPacketType.Hello) return false;
        tunnelId = new Guid(packet.Slice(1, TunnelIdSize));
        sequence = BinaryPrimitives.ReadUInt64BigEndian(packet.Slice(17, 8));
        var cipherLength = packet.Length - EncryptedHeaderSize - TagSize;
        plaintext = new byte[cipherLength];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(
                BuildNonce(type, sequence),
                packet.Slice(EncryptedHeaderSize, cipherLength),
                packet.Slice(EncryptedHeaderSize + cipherLength, TagSize),
                plaintext,
                packet.Slice(0, EncryptedHeaderSize));
            return true;
        }
        catch (CryptographicException)
        {
            // Reaching this covers a wrong key, an altered header or altered ciphertext, and the
            // output buffer is discarded.
            plaintext = Array.Empty<byte>();
            return false;
        }
    }

    public static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 22-character input gets (4 - 2) % 4 = 2 '=' characters, and a
        // 24-character input gets none.
        normalized += new string('=', (4 - normalized.Length % 4) % 4);
        return Convert.FromBase64String(normalized);
    }

    private static byte[] BuildNonce(TunnelPacketType type, ulong sequence)
    {
        // Nonce layout: byte 0 is the type, bytes 1 to 3 are zero, bytes 4 to 11 hold the
        // sequence. ClientData and ServerData with equal sequences therefore get different nonces.
        var nonce = new byte[12];
        nonce[0] = (byte)type;
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4, 8), sequence);
        return nonce;
    }
}

/// <summary>Anti-replay replay window set برای UDP - درون حافظه، برای هر نشست جدا.</summary>
public sealed class SequenceWindow
{
    private readonly object _lock = new();
    private readonly HashSet<ulong> _seen = [];
    /// <summary>
    /// Highest accepted sequence, starting at 0.
    /// </summary>
    private ulong _maximum;

    public bool Accept(ulong sequence)
    {
        lock (_lock)
        {
            // Refuses zero, duplicates, and anything more than 1024 below the maximum. With a
            // maximum of 5000, 3975 is refused and an unseen 3976 is accepted. Until the maximum
            // passes 1024, only zero and repeats are refused.
            if (sequence == 0 || (_maximum > 1024 && sequence < _maximum - 1024) || !_seen.Add(sequence)) return false;
            if (sequence > _maximum) _maximum = sequence;
            // Pruning runs only past 2048 entries and drops numbers below the window, which the
            // first check refuses anyway.
            if (_seen.Count > 2048)
            {
                // With a maximum of 5000 the cutoff is 3976, matching the lowest number the first
                // check still admits.
                var cutoff = _maximum > 1024 ? _maximum - 1024 : 0;
                _seen.RemoveWhere(value => value < cutoff);
            }
            return true;
        }
    }
}
