/*
 * Gives the IP address of the game server a client is connected to, as text, or null when the
 * client is not on a game server or the address cannot be found. It first tries the peer's
 * configured server address as an IP, then the remote endpoint of the underlying socket.
 */
using System.Net;
using System.Net.Sockets;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ServerRepicker;

internal static class ServerEndpoint
{
    internal static string Current(LoadBalancingClient client)
    {
        if (client == null || client.Server != ServerConnection.GameServer)
            return null;

        var peer = client.LoadBalancingPeer?.peerBase;
        if (peer == null)
            return null;
        if (AvoidList.TryGetIp(peer.ServerAddress, out var address))
            return address;

        // Only these socket types expose their socket here. Any other transport yields null.
        var socket = peer.PhotonSocket switch
        {
            SocketUdp udp => udp.sock,
            SocketUdpAsync udpAsync => udpAsync.sock,
            SocketUdpBlocking udpBlocking => udpBlocking.sock,
            SocketTcp tcp => tcp.sock,
            SocketTcpAsync tcpAsync => tcpAsync.sock,
            _ => null
        };

        try
        {
            if (socket?.RemoteEndPoint is not IPEndPoint endpoint)
                return null;

            // Report an IPv4-mapped IPv6 address in its IPv4 form, so it
            // matches the addresses kept in the avoid list.
            var ip = endpoint.Address;
            return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();
        }
        catch (System.ObjectDisposedException)
        {
            return null;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
