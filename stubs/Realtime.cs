// Stand-in for Photon Realtime: a client that asks the stand-in master server for a game server, follows its offer and keeps its room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public enum ServerConnection { MasterServer, GameServer }

public enum ClientState { ConnectedToMasterServer, Joining, Joined, Disconnected }

public static class EventCode
{
    public const byte Join = 255, Leave = 254, PropertiesChanged = 253;
}

public static class ParameterCode
{
    public const byte Address = 230, IsInactive = 233, PlayerProperties = 249, Properties = 251;
}

public static class OperationCode
{
    public const byte CreateGame = 227, JoinGame = 226;
}

public class EnterRoomParams
{
    public string RoomName;
}

public class RaiseEventOptions
{
    public int[] TargetActors;
}

public class Player
{
    public int ActorNumber;
    public bool HasRejoined;
    public bool IsInactive;
    public Hashtable CustomProperties = new();
}

public class Room(string name)
{
    public readonly Dictionary<int, Player> Players = new();

    public string Name => name;
    public int PlayerCount => Players.Values.Count(player => !player.IsInactive);

    public Player GetPlayer(int id) => Players.GetValueOrDefault(id);
}

public class LoadBalancingPeer : PhotonPeer
{
    private readonly LoadBalancingClient client;
    private readonly Queue<OperationResponse> answers = new();

    public LoadBalancingPeer(LoadBalancingClient client) => this.client = client;

    public bool OpCreateRoom(EnterRoomParams opParams) => Send(OperationCode.CreateGame);
    public bool OpJoinRoom(EnterRoomParams opParams) => Send(OperationCode.JoinGame);

    private bool Send(byte operation)
    {
        answers.Enqueue(MasterServer.Answer(operation));
        return true;
    }

    public override void Service()
    {
        // The count is taken first, so answers queued during dispatch wait for the next Service.
        for (var count = answers.Count; count > 0; count--)
            client.OnOperationResponse(answers.Dequeue());
    }
}

public class LoadBalancingClient
{
    public ServerConnection Server;
    public ClientState State = ClientState.ConnectedToMasterServer;
    public EnterRoomParams enterRoomParamsCache;
    public Room CurrentRoom;
    /// <summary>
    /// The actor number is fixed at 1, where Photon assigns it from the game server.
    /// </summary>
    public Player LocalPlayer { get; } = new() { ActorNumber = 1 };
    public LoadBalancingPeer LoadBalancingPeer { get; }
    public bool InRoom => CurrentRoom != null;

    public LoadBalancingClient() => LoadBalancingPeer = new LoadBalancingPeer(this);

    public bool OpCreateRoom(EnterRoomParams enterRoomParams)
    {
        Server = ServerConnection.MasterServer;
        State = ClientState.Joining;
        CurrentRoom = null;
        enterRoomParamsCache = enterRoomParams;
        return LoadBalancingPeer.OpCreateRoom(enterRoomParams);
    }

    /// <summary>
    /// This stub joins as soon as a master server answer carries an address. Photon Realtime
    /// instead connects to that game server and repeats the operation there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOperationResponse(OperationResponse operationResponse)
    {
        if (Server != ServerConnection.MasterServer || operationResponse.ReturnCode != 0 ||
            operationResponse[ParameterCode.Address] is not string address)
            return;
        Server = ServerConnection.GameServer;
        LoadBalancingPeer.peerBase.ServerAddress = address;
        LoadBalancingPeer.peerBase.PhotonSocket = new SocketUdp { sock = Connect(address) };
        CurrentRoom = new Room(enterRoomParamsCache.RoomName);
        CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
        State = ClientState.Joined;
        if (ReferenceEquals(this, PhotonNetwork.NetworkingClient))
            new NetworkConnect().OnJoinedRoom();
    }

    private static Socket Connect(string address)
    {
        var socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
        try
        {
            var colon = address.LastIndexOf(':');
            socket.Connect(address[..colon].Trim('[', ']'), int.Parse(address[(colon + 1)..]));
        }
        catch (Exception) { }
        return socket;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEvent(EventData photonEvent)
    {
        var player = CurrentRoom?.GetPlayer(photonEvent.Sender);
        switch (photonEvent.Code)
        {
            case EventCode.Join when CurrentRoom != null:
                player ??= CurrentRoom.Players[photonEvent.Sender] = new Player { ActorNumber = photonEvent.Sender };
                player.IsInactive = false;
                Merge(player, photonEvent[ParameterCode.PlayerProperties]);
                break;
            case EventCode.Leave when player != null:
                if (photonEvent[ParameterCode.IsInactive] is true)
                    player.IsInactive = true;
                else
                    CurrentRoom.Players.Remove(player.ActorNumber);
                break;
            case EventCode.PropertiesChanged when player != null:
                Merge(player, photonEvent[ParameterCode.Properties]);
                break;
        }
    }

    private static void Merge(Player player, object properties)
    {
        if (properties is Hashtable changes)
            foreach (var change in changes)
                player.CustomProperties[change.Key] = change.Value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStatusChanged(StatusCode statusCode)
    {
        if (statusCode is StatusCode.TimeoutDisconnect or StatusCode.DisconnectByServerTimeout)
        {
            State = ClientState.Disconnected;
            CurrentRoom = null;
        }
    }

    /// <summary>
    /// Nothing is sent; Photon would send the event, while here the result only reports whether a
    /// room is current.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions) => InRoom;
}
