/*
 * Builds a hello from the ticket argument and parses it back, then seals each message argument
 * under the decoded key. Each sealed packet is opened again and its sequence is passed through one
 * replay window, printing every result.
 */
using System.Text;
using Velvazo.TunnelProtocol;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- TICKET KEY MESSAGE...");
    return 1;
}

try
{
    var hello = TunnelWire.BuildHello(args[0]);
    TunnelWire.TryParseHello(hello, out var ticket);
    Console.WriteLine($"hello: {hello.Length} bytes, ticket {ticket}");

    var key = TunnelWire.Base64UrlDecode(args[1]);
    var tunnelId = Guid.NewGuid();
    var window = new SequenceWindow();
    for (var i = 2; i < args.Length; i++)
    {
        // Sequences start at 1, because the window refuses zero: the first message has i = 2, so
        // its sequence is 2 - 1 = 1.
        var packet = TunnelWire.Encrypt(TunnelPacketType.ClientData, tunnelId, (ulong)(i - 1), Encoding.UTF8.GetBytes(args[i]), key);
        var opened = TunnelWire.TryDecrypt(packet, key, out var type, out _, out var sequence, out var plaintext);
        var accepted = window.Accept(sequence);
        var text = opened ? Encoding.UTF8.GetString(plaintext) : "(not opened)";
        Console.WriteLine($"{type} #{sequence}: {packet.Length} bytes, window {(accepted ? "accepted" : "refused")}, text \"{text}\"");
    }

    // Sequence 1 was already accepted by the loop, so the window refuses it this time.
    Console.WriteLine($"#1 again: {(window.Accept(1) ? "accepted" : "refused as a replay")}");
    return 0;
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    // ArgumentOutOfRangeException derives from ArgumentException, so a ticket length out of range
    // is handled here along with a wrong key length and bad base64.
    Console.Error.WriteLine(e.Message);
    return 1;
}
