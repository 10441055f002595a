// Stand-in for Photon's transport library (ExitGames.Client.Photon): peers, sockets, operation and event messages.
using System.Collections.Generic;
using System.Net.Sockets;

namespace ExitGames.Client.Photon;

public enum ConnectionProtocol { Udp = 0, Tcp = 1 }

public enum StatusCode { TimeoutDisconnect = 1040, DisconnectByServerTimeout = 1041 }

public class PhotonPeer
{
    public PeerBase peerBase = new();
    public ConnectionProtocol UsedProtocol;

    /// <summary>
    /// Service does nothing in this stub; in Photon it dispatches received messages and sends
    /// queued commands.
    /// </summary>
    public virtual void Service() { }
}

public class PeerBase
{
    public string ServerAddress;
    public IPhotonSocket PhotonSocket;
}

public abstract class IPhotonSocket
{
    public Socket sock;
}

public class SocketUdp : IPhotonSocket { }
public class SocketUdpAsync : IPhotonSocket { }
public class SocketUdpBlocking : IPhotonSocket { }
public class SocketTcp : IPhotonSocket { }
public class SocketTcpAsync : IPhotonSocket { }

public class OperationResponse
{
    public byte OperationCode;
    public short ReturnCode;
    public Dictionary<byte, object> Parameters = new();

    public object this[byte parameterCode] => Parameters.GetValueOrDefault(parameterCode);
}

public class EventData
{
    public byte Code;
    public int Sender;
    public Dictionary<byte, object> Parameters = new();

    public object this[byte key] => Parameters.GetValueOrDefault(key);
}

public class Hashtable : Dictionary<object, object>
{
    public new object this[object key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}
