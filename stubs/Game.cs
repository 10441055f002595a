// Stand-in for the game's side: its NetworkConnect component and its Photon master server, which offers game servers in turn.
using System;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;

public class NetworkConnect : UnityEngine.MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinedRoom() { }
}

public static class MasterServer
{
    private static string[] gameServers = Array.Empty<string>();
    private static int turn;

    public static string[] GameServers
    {
        get => gameServers;
        set => (gameServers, turn) = (value, 0);
    }

    internal static OperationResponse Answer(byte operation)
    {
        var response = new OperationResponse { OperationCode = operation, ReturnCode = -1 };
        if (gameServers.Length == 0)
            return response;
        response.ReturnCode = 0;
        response.Parameters[ParameterCode.Address] = gameServers[turn++ % gameServers.Length];
        return response;
    }
}
