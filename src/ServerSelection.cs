using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;

namespace ServerRepicker;

/// <summary>
/// Joins the master server's game server offer to the avoid list. An avoided offer is not followed:
/// the same request is sent again on the next frame, so the master server picks again.
/// </summary>
internal static class ServerSelection
{
    /// <summary>
    /// How often one request is asked again. The offer after that is taken whatever its server, so a
    /// join never fails because of the list.
    /// </summary>
    private const int MaxRetries = 3;

    private static readonly Dictionary<LoadBalancingClient, Retry> retries = new();

    internal static void Tick()
    {
        foreach (var (client, retry) in retries)
        {
            if (!retry.Due)
                continue;
            retry.Due = false;
            // The join was abandoned or replaced, so the held retry is dropped.
            if (client.Server != ServerConnection.MasterServer || client.State != ClientState.Joining ||
                !ReferenceEquals(client.enterRoomParamsCache, retry.Request))
                continue;
            if (retry.Operation == OperationCode.CreateGame)
                client.LoadBalancingPeer.OpCreateRoom(retry.Request);
            else
                client.LoadBalancingPeer.OpJoinRoom(retry.Request);
        }
    }

    private sealed class Retry
    {
        internal EnterRoomParams Request;
        internal byte Operation;
        internal int Count;
        internal bool Due;
    }

    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnOperationResponse))]
    internal static class CheckOffer
    {
        /// <summary>
        /// Returns false to hold the offer back: while its host name is looked up, or when its server
        /// is avoided.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(LoadBalancingClient __instance, OperationResponse operationResponse)
        {
            if (__instance.Server != ServerConnection.MasterServer || operationResponse.ReturnCode != 0 ||
                operationResponse.OperationCode is not (OperationCode.CreateGame or OperationCode.JoinGame) ||
                operationResponse[ParameterCode.Address] is not string address)
                return true;

            var request = __instance.enterRoomParamsCache;
            var avoided = ServerOffer.IsAvoided(__instance, request, operationResponse, address);
            if (avoided == null)
                return false;
            // A new request starts its count afresh.
            if (!retries.TryGetValue(__instance, out var retry) || !ReferenceEquals(retry.Request, request))
                retries[__instance] = retry = new Retry { Request = request };
            if (avoided == false)
            {
                retries.Remove(__instance);
                return true;
            }

            if (retry.Count >= MaxRetries)
            {
                Plugin.Log.LogWarning($"Game server {address} is avoided, but so were the last {MaxRetries} offers. Joining it anyway.");
                retries.Remove(__instance);
                return true;
            }

            retry.Count++;
            retry.Operation = operationResponse.OperationCode;
            retry.Due = true;
            Plugin.Log.LogInfo($"Avoided game server {address}. Asking the master server for another.");
            return false;
        }
    }
}
