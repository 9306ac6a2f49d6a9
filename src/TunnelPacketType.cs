/*
 * Single-byte tags for each packet's first byte; only Hello stays unencrypted.
 */
namespace Velvazo.TunnelProtocol;

public enum TunnelPacketType : byte
{
    Hello = 1,
    HelloAck = 2,
    ClientData = 3,
    ServerData = 4,
    Ping = 5,
    Pong = 6
}
