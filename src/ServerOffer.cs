/*
 * IsAvoided answers plain IP addresses at once. For a DNS host name it returns null and queues a
 * Lookup with a 5-second deadline, but only if the avoid list has entries. Tick later sends the
 * stored response back through the client's OnOperationResponse. During that call IsAvoided
 * recognises the same response object and returns the stored verdict. A Lookup is dropped without
 * delivery once the client stops joining with the same request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ServerRepicker;

/// <summary>
/// When a game server is offered by host name, resolve it before the offer is
/// handled. If it resolves to an avoided address, point the offer at another of
/// its addresses where possible, or else treat the offer as avoided.
/// </summary>
internal static class ServerOffer
{
    private static readonly List<Lookup> pending = new();
    private static Lookup delivering;

    internal static bool? IsAvoided(LoadBalancingClient client, EnterRoomParams request,
        OperationResponse response, string address)
    {
        // Recognises the response that Tick is sending again, by reference, so it is not queued a
        // second time.
        if (ReferenceEquals(delivering?.Response, response))
            return delivering.Avoid;
        if (AvoidList.TryGetIp(address, out var ip))
            return Plugin.Avoided.Contains(ip);

        if (!Uri.TryCreate(address.Contains("://") ? address : "net.tcp://" + address,
                UriKind.Absolute, out var endpoint) ||
            endpoint.HostNameType != UriHostNameType.Dns || !Plugin.Avoided.HasEntries())
            return false;

        var item = new Lookup
        {
            Client = client,
            Request = request,
            Response = response,
            Endpoint = endpoint,
            Addresses = Resolve(endpoint.DnsSafeHost),
            Deadline = Time.realtimeSinceStartupAsDouble + 5.0
        };
        pending.Add(item);
        return null;
    }

    /// <summary>
    /// A failed lookup gives an empty array, which later counts as not avoided.
    /// </summary>
    private static async Task<IPAddress[]> Resolve(string host)
    {
        try
        {
            return await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            return Array.Empty<IPAddress>();
        }
        catch (ArgumentException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    internal static void Tick()
    {
        // Iterates backwards so that RemoveAt does not skip entries.
        for (var index = pending.Count - 1; index >= 0; index--)
        {
            var item = pending[index];
            var client = item.Client;
            if (client.Server != ServerConnection.MasterServer || client.State != ClientState.Joining ||
                !ReferenceEquals(client.enterRoomParamsCache, item.Request))
            {
                pending.RemoveAt(index);
                continue;
            }

            // Waits until the lookup finishes or the deadline passes. After the deadline an
            // unfinished or failed lookup is delivered with no check.
            if (!item.Addresses.IsCompleted && Time.realtimeSinceStartupAsDouble < item.Deadline)
                continue;
            pending.RemoveAt(index);
            if (item.Addresses.Status == TaskStatus.RanToCompletion)
                CheckResolvedAddresses(item, item.Addresses.Result);
            // delivering is cleared in finally, so a throwing handler cannot leave a stale
            // verdict.
            delivering = item;
            try { client.OnOperationResponse(item.Response); }
            finally { delivering = null; }
        }
    }

    /// <summary>
    /// Example: if the name resolves to an avoided A and to B, the response is pointed at B on the
    /// original port. If it resolves only to avoided addresses, the offer is marked avoided. The
    /// replacement is the first address, in resolver order, that is not avoided.
    /// </summary>
    private static void CheckResolvedAddresses(Lookup item, IPAddress[] addresses)
    {
        IPAddress replacement = null;
        var avoided = false;
        foreach (var candidate in addresses)
            if (Plugin.Avoided.Contains(candidate.ToString()))
                avoided = true;
            else
                replacement ??= candidate;
        if (!avoided)
            return;

        // The address is rewritten only for UDP or TCP with a net.tcp URI and an explicit port.
        // Otherwise the offer is marked avoided.
        var protocol = item.Client.LoadBalancingPeer.UsedProtocol;
        if (replacement != null && protocol is ConnectionProtocol.Udp or ConnectionProtocol.Tcp &&
            item.Endpoint.Scheme == "net.tcp" && item.Endpoint.Port > 0)
            item.Response.Parameters[ParameterCode.Address] =
                new IPEndPoint(replacement, item.Endpoint.Port).ToString();
        else
            item.Avoid = true;
    }

    private sealed class Lookup
    {
        internal LoadBalancingClient Client;
        internal EnterRoomParams Request;
        internal OperationResponse Response;
        internal Uri Endpoint;
        internal Task<IPAddress[]> Addresses;
        internal double Deadline;
        internal bool Avoid;
    }
}
