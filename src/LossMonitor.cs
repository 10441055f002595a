/*
 * Watches a room the local player created and hosts, and adds the PUN or voice game server's
 * address to the avoid list when remote players seem to drop because of that server rather than
 * leave on their own. Harmony patches feed it: joining a room as actor 1 and master client starts
 * observation, each game-server event updates per-actor Activity timing, removals the host sends
 * mark departures as intentional, and local transport timeouts are recorded at once. Tick runs
 * every frame. It resets when hosting ends, pauses judgement after frame stalls and settles a
 * queued voice verdict once its wait has passed. All state is static and shared by the patches and
 * Tick, so Reset must run whenever hosting stops.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using UnityEngine;

namespace ServerRepicker;

internal static class LossMonitor
{
    /// <summary>
    /// A leave counts as a probable loss only between 5 and 15 seconds after an actor joined or
    /// last sent an event. The upper bound is also how long judgement pauses after a frame stall.
    /// </summary>
    private const double MinSilentJoin = 5.0;
    private const double MaxSilentJoin = 15.0;
    /// <summary>
    /// After a PUN departure no voice loss is queued for this many seconds, and a queued voice
    /// verdict waits this long so that a later PUN departure can cancel it.
    /// </summary>
    private const double DepartureGrace = 10.0;
    /// <summary>
    /// A voice actor that went inactive and is active again within this many seconds counts as a
    /// dropped and reconnected voice connection.
    /// </summary>
    private const double VoiceReturnWindow = 45.0;

    private static Room hostedRoom;
    private static Room voiceRoom;
    private static string voiceRoomName;
    /// <summary>
    /// Server addresses are captured when observation starts or the voice room changes, so they are
    /// still known once the live socket is gone.
    /// </summary>
    private static string punServerIp;
    private static string voiceServerIp;
    /// <summary>
    /// Negative infinity after Reset, so the first DepartureGrace check never blocks.
    /// </summary>
    private static double lastPunDeparture;
    private static double voiceDecisionAt;
    private static string pendingVoiceAddress;
    /// <summary>
    /// Time of the previous Tick. A gap of more than 2 seconds marks a stall, and event timings
    /// from a stall are not trusted.
    /// </summary>
    private static double lastFrame;
    private static double observationsResumeAt;

    /// <summary>
    /// True only while the exact Room object captured at the start is still current, the client is
    /// online and the local player is master.
    /// </summary>
    internal static bool IsHosting
    {
        get
        {
            return hostedRoom != null && !PhotonNetwork.OfflineMode && PhotonNetwork.InRoom &&
                   PhotonNetwork.CurrentRoom == hostedRoom && PhotonNetwork.IsMasterClient;
        }
    }

    internal static bool HasHadGuests { get; private set; }
    internal static double HostedSince { get; private set; }

    /// <summary>
    /// Prefers the captured addresses and falls back to a live socket lookup. Voice is filled only
    /// when the voice client sits in the room named after the hosted room.
    /// </summary>
    internal static void GetHostedEndpoints(out string pun, out string voice)
    {
        pun = voice = null;
        if (!IsHosting)
            return;
        pun = punServerIp ?? ServerEndpoint.Current(PhotonNetwork.NetworkingClient);
        var client = PunVoiceClient.ExistingInstance?.Client;
        if (client != null && IsHostedVoice(client))
            voice = ReferenceEquals(client.CurrentRoom, voiceRoom) && voiceServerIp != null
                ? voiceServerIp
                : ServerEndpoint.Current(client);
    }

    internal static void Reset()
    {
        hostedRoom = null;
        punServerIp = null;
        HasHadGuests = false;
        HostedSince = 0;
        voiceRoomName = null;
        punActors.Clear();
        ResetVoiceRoom(null);
        // Negative infinity rather than 0, so a grace check made early in the session is not
        // blocked.
        lastPunDeparture = double.NegativeInfinity;
        observationsResumeAt = 0;
    }

    /// <summary>
    /// Switches the tracked voice room and captures its server address now. Per-actor voice data
    /// and any queued verdict belong to the old room, so they are dropped.
    /// </summary>
    private static void ResetVoiceRoom(Room room)
    {
        voiceRoom = room;
        voiceServerIp = room == null ? null : ServerEndpoint.Current(PunVoiceClient.ExistingInstance?.Client);
        voiceActors.Clear();
        voiceInactiveAt.Clear();
        pendingVoiceAddress = null;
    }

    private static bool IsHostedVoice(LoadBalancingClient client)
    {
        // The voice room is matched by name, hosted room name plus "_voice_", set in
        // ObserveHostedRoom.
        return ReferenceEquals(client, PunVoiceClient.ExistingInstance?.Client) && client.InRoom && client.CurrentRoom.Name == voiceRoomName;
    }

    internal static void Tick()
    {
        if (hostedRoom == null)
            return;
        if (!IsHosting)
        {
            Reset();
            return;
        }

        if (hostedRoom.PlayerCount > 1)
            HasHadGuests = true;

        var now = Time.realtimeSinceStartupAsDouble;
        // For example, Tick at 100.0 and then at 103.0 gives a 3-second gap, so judgement resumes
        // at 118.0 and any queued voice verdict is discarded.
        if (now - lastFrame > 2.0)
        {
            observationsResumeAt = now + MaxSilentJoin;
            pendingVoiceAddress = null;
        }

        lastFrame = now;
        if (voiceRoom == null)
            return;
        var voice = PunVoiceClient.ExistingInstance?.Client;
        // The voice client has left or changed rooms, so the voice data no longer applies.
        if (voice == null || !voice.InRoom || !ReferenceEquals(voiceRoom, voice.CurrentRoom))
        {
            ResetVoiceRoom(null);
            return;
        }

        // No PUN departure cancelled the queued verdict during the wait, so the voice server is
        // recorded.
        if (pendingVoiceAddress != null && now >= voiceDecisionAt)
        {
            Record(pendingVoiceAddress, "Voice", "probable remote connection loss");
            pendingVoiceAddress = null;
        }
    }

    /// <summary>
    /// Maps a voice room actor to the PUN actor number it announced in its
    /// custom properties, if that PUN actor is still active in the hosted room.
    /// </summary>
    private static int GetPunActor(LoadBalancingClient voice, int voiceActor)
    {
        var player = voice.CurrentRoom.GetPlayer(voiceActor);
        if (player?.CustomProperties != null &&
            player.CustomProperties["punActorNumber"] is int mapped &&
            mapped > 0 &&
            mapped != PhotonNetwork.LocalPlayer.ActorNumber &&
            hostedRoom.GetPlayer(mapped) is { IsInactive: false })
            return mapped;

        // 0 means no usable mapping: no property, a non-positive value, the local player, or a PUN
        // actor that is gone or inactive.
        return 0;
    }

    /// <summary>
    /// Keyed by actor number. An entry exists only for actors whose Join was seen during
    /// observation.
    /// </summary>
    private static readonly Dictionary<int, Activity> punActors = new();
    private static readonly Dictionary<int, Activity> voiceActors = new();
    /// <summary>
    /// Keyed by the mapped PUN actor number, not the voice actor number. The value is when that
    /// voice actor went inactive.
    /// </summary>
    private static readonly Dictionary<int, double> voiceInactiveAt = new();

    /// <summary>
    /// Runs on voice Join and PropertiesChanged events, because the PUN mapping may arrive only
    /// with a later property update. Example: inactive at 100 and active again at 130 gives 30 ≤
    /// 45, so a verdict is queued. Active again at 160 only clears the entry.
    /// </summary>
    private static void CheckVoiceReturn(LoadBalancingClient voice, int sender, double now)
    {
        if (voiceInactiveAt.Count == 0)
            return;
        var player = voice.CurrentRoom.GetPlayer(sender);
        // Returns when the player is unknown or still inactive.
        if (player?.IsInactive != false)
            return;
        var punActor = GetPunActor(voice, sender);
        if (!voiceInactiveAt.TryGetValue(punActor, out var inactiveAt))
            return;
        // The entry is removed whether or not the window is met, so each return is judged only
        // once.
        voiceInactiveAt.Remove(punActor);
        if (now - inactiveAt <= VoiceReturnWindow)
            QueueVoiceDecision(voice, now);
    }

    /// <summary>
    /// Only one verdict is queued at a time. Example: a PUN departure at 50 blocks a queue at 55. A
    /// queue at 70 decides at 80 unless another PUN departure clears it first.
    /// </summary>
    private static void QueueVoiceDecision(LoadBalancingClient voice, double now)
    {
        if (now - lastPunDeparture < DepartureGrace || pendingVoiceAddress != null)
            return;
        pendingVoiceAddress = voiceServerIp ?? ServerEndpoint.Current(voice);
        voiceDecisionAt = now + DepartureGrace;
    }

    /// <summary>
    /// A PUN departure can explain voice departures, so it cancels the queued verdict and forgets
    /// inactive voice actors.
    /// </summary>
    private static void NotePunDeparture(double now)
    {
        lastPunDeparture = now;
        pendingVoiceAddress = null;
        voiceInactiveAt.Clear();
    }

    private static void Record(string address, string service, string reason)
    {
        // Logs only when Add returns true, so recording the same address again stays quiet.
        if (Plugin.Avoided.Add(address))
            Plugin.Log.LogWarning($"{service} {reason}. Added game server {address} to the avoid list.");
    }

    /// <summary>
    /// Event timing of one remote actor, from which the two loss patterns are judged.
    /// </summary>
    private sealed class Activity
    {
        private readonly double joinedAt;

        /// <summary>
        /// Negative infinity means no event has been seen yet.
        /// </summary>
        private double lastEvent = double.NegativeInfinity;
        private double sample = double.NegativeInfinity;
        private double previousSample = double.NegativeInfinity;
        private double oldestSample = double.NegativeInfinity;

        internal Activity(double now)
        {
            joinedAt = now;
        }

        /// <summary>
        /// lastEvent always moves, but samples are taken at most every 0.2 seconds and the last
        /// three are kept. Events at 10.0, 10.1, 10.3 and 10.5 give samples 10.0, 10.3 and 10.5.
        /// The event at 10.1 is too soon after 10.0.
        /// </summary>
        internal void Observe(double now)
        {
            lastEvent = now;
            if (now - sample < 0.2)
                return;
            oldestSample = previousSample;
            previousSample = sample;
            sample = now;
        }

        /// <summary>
        /// An actor that never sent an event and leaves between 5 and 15 seconds after joining.
        /// </summary>
        internal bool SilentJoin(double now)
        {
            return double.IsNegativeInfinity(lastEvent) && now - joinedAt >= MinSilentJoin &&
                   now - joinedAt < MaxSilentJoin;
        }

        /// <summary>
        /// The actor was silent 5 to 15 seconds before leaving, and its oldest kept sample lies
        /// within 2.5 seconds before its last event, so it was sending steadily when it went quiet.
        /// With fewer than three samples the difference is infinite and this is false. Example:
        /// oldest sample 20.0, last event 22.0, leave at 30.0 gives 2.0 and 8.0, so true.
        /// </summary>
        internal bool LostActiveStream(double now)
        {
            return now - lastEvent >= MinSilentJoin && now - lastEvent < MaxSilentJoin &&
                   lastEvent - oldestSample <= MinSilentJoin / 2.0;
        }
    }

    /// <summary>
    /// As a prefix this sees the new room before the game handles the join. An observation already
    /// in progress is kept, and otherwise observation starts only for a fresh room the local player
    /// created as actor 1 and master.
    /// </summary>
    [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
    internal static class ObserveHostedRoom
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            if (IsHosting)
                return;

            Reset();
            var local = PhotonNetwork.LocalPlayer;
            if (local == null || local.ActorNumber != 1 || local.HasRejoined || PhotonNetwork.OfflineMode ||
                !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            hostedRoom = PhotonNetwork.CurrentRoom;
            punServerIp = ServerEndpoint.Current(PhotonNetwork.NetworkingClient);
            voiceRoomName = hostedRoom.Name + "_voice_";
            HasHadGuests = hostedRoom.PlayerCount > 1;
            // lastFrame is set too, so the first Tick does not see a stall.
            HostedSince = lastFrame = Time.realtimeSinceStartupAsDouble;
        }
    }

    /// <summary>
    /// A postfix on every received event, for both the PUN client and the hosted voice client while
    /// they are on a game server.
    /// </summary>
    [HarmonyPatch(typeof(LoadBalancingClient), "OnEvent")]
    internal static class ObserveRoomEvent
    {
        [HarmonyPostfix]
        private static void Postfix(LoadBalancingClient __instance, ExitGames.Client.Photon.EventData __0, bool __runOriginal)
        {
            if (!IsHosting || __0 == null || __instance.Server != ServerConnection.GameServer)
                return;
            var pun = ReferenceEquals(__instance, PhotonNetwork.NetworkingClient);
            if (!pun && !IsHostedVoice(__instance))
                return;
            // The voice room object changed, for example after a rejoin, so the voice tracking
            // starts again for it.
            if (!pun && !ReferenceEquals(voiceRoom, __instance.CurrentRoom))
                ResetVoiceRoom(__instance.CurrentRoom);

            var sender = __0.Sender;
            // Events without a remote actor as sender carry no timing information.
            if (sender <= 0 || sender == __instance.LocalPlayer.ActorNumber)
                return;
            if (pun && (__0.Code == EventCode.Join || __0.Code == EventCode.Leave))
                HasHadGuests = true;
            // If the original handler was skipped, only the guest flag is updated.
            if (!__runOriginal)
                return;

            var activities = pun ? punActors : voiceActors;
            var now = Time.realtimeSinceStartupAsDouble;
            switch (__0.Code)
            {
                case EventCode.Join:
                    // A repeated Join replaces the old Activity, so timing restarts.
                    activities[sender] = new Activity(now);
                    if (pun)
                        return;
                    CheckVoiceReturn(__instance, sender, now);
                    return;
                case EventCode.Leave:
                    // source stays null for actors whose Join was not seen. Such actors are never
                    // judged.
                    activities.TryGetValue(sender, out var source);
                    activities.Remove(sender);
                    var healthy = now >= observationsResumeAt && now - lastFrame <= 2.0;
                    if (pun)
                    {
                        NotePunDeparture(now);
                        if (healthy && source != null && (source.SilentJoin(now) || source.LostActiveStream(now)))
                            Record(punServerIp ?? ServerEndpoint.Current(__instance), "PUN", "probable remote connection loss");
                        return;
                    }

                    // Only departures that leave the voice actor inactive are considered. A full
                    // leave is ignored.
                    if (__0[ParameterCode.IsInactive] as bool? != true)
                        return;
                    if (healthy && source != null && source.SilentJoin(now))
                        QueueVoiceDecision(__instance, now);
                    var departedActor = GetPunActor(__instance, sender);
                    if (departedActor <= 0)
                        return;
                    // Remembered so that a quick return within VoiceReturnWindow can be judged in
                    // CheckVoiceReturn.
                    voiceInactiveAt[departedActor] = now;
                    return;
                default:
                    if (activities.TryGetValue(sender, out var known))
                        known.Observe(now);
                    if (!pun && __0.Code == EventCode.PropertiesChanged)
                        CheckVoiceReturn(__instance, sender, now);
                    return;
            }
        }
    }

    /// <summary>
    /// When the host successfully raises a removal event, the removed PUN actors lose their
    /// Activity, so their Leave is never judged. The removal also counts as a PUN departure, which
    /// holds back voice verdicts.
    /// </summary>
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpRaiseEvent))]
    internal static class ObserveHostRemoval
    {
        [HarmonyPostfix]
        private static void Postfix(LoadBalancingClient __instance, byte eventCode, object customEventContent,
            RaiseEventOptions raiseEventOptions, bool __result)
        {
            if (!__result || !IsHosting || !ReferenceEquals(__instance, PhotonNetwork.NetworkingClient))
                return;
            // The content must be an object array whose first item is the int actor number being
            // removed.
            if ((eventCode == 123 || eventCode == 124) &&
                customEventContent is object[] { Length: > 0 } request && request[0] is int removed)
            {
                punActors.Remove(removed);
            }
            else if (eventCode == 203 &&
                     raiseEventOptions?.TargetActors is { } removedActors)
            {
                foreach (var removedActor in removedActors)
                    punActors.Remove(removedActor);
            }
            else
                return;
            // Only reached for the removal events above.
            NotePunDeparture(Time.realtimeSinceStartupAsDouble);
        }
    }

    /// <summary>
    /// As a prefix it reads the client's server and room before the original method runs. A timeout
    /// on either hosted client records that server at once.
    /// </summary>
    [HarmonyPatch(typeof(LoadBalancingClient), "OnStatusChanged")]
    internal static class ObserveHostTimeout
    {
        [HarmonyPrefix]
        private static void Prefix(LoadBalancingClient __instance, ExitGames.Client.Photon.StatusCode __0)
        {
            if ((__0 != ExitGames.Client.Photon.StatusCode.TimeoutDisconnect &&
                 __0 != ExitGames.Client.Photon.StatusCode.DisconnectByServerTimeout) ||
                !IsHosting || __instance.Server != ServerConnection.GameServer)
                return;
            if (ReferenceEquals(__instance, PhotonNetwork.NetworkingClient))
                Record(punServerIp ?? ServerEndpoint.Current(__instance), "PUN", "local transport timeout");
            else if (IsHostedVoice(__instance))
                Record((ReferenceEquals(voiceRoom, __instance.CurrentRoom) ? voiceServerIp : null)
                       ?? ServerEndpoint.Current(__instance), "Voice", "local transport timeout");
        }
    }
}
