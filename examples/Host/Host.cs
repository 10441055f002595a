// Example host: does the part of the BepInEx loader, Unity's frame loop and the game that ServerRepicker needs, driven by typed lines.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using ServerRepicker;
using UnityEngine;

public sealed class Host : IDisposable
{
    /// <summary>
    /// Printed for an unknown command, a wrong word count, an unknown event kind or a number that
    /// does not parse.
    /// </summary>
    private const string Usage = "lines: servers ADDRESS... | create pun|voice ROOM | wait SECONDS | " +
        "event pun|voice join|leave|data|props ACTOR [pun=N|inactive] | kick ACTOR | timeout pun|voice | menu | click TEXT";

    private readonly Plugin plugin = new();
    private readonly LoadBalancingClient pun = new();
    private readonly LoadBalancingTransport voice = new();
    /// <summary>
    /// This is the parent passed to the escape menu builders. The click command looks for buttons
    /// under it or under the open page.
    /// </summary>
    private readonly Transform escapeMenu = new();

    /// <summary>
    /// Start runs last, so the config path, the MenuLib entry and the clients are set before the
    /// plug-in starts. For the MenuLib entry only the key matters, since its value is null.
    /// </summary>
    public Host(string configPath)
    {
        Paths.ConfigPath = configPath;
        Chainloader.PluginInfos["nickklmao.menulib"] = null;
        // The builder list is static and outlives a host, and the tests build many hosts in one
        // process. Clearing it keeps builders from earlier plug-ins out of this menu.
        MenuAPI.EscapeMenuBuilders.Clear();
        PhotonNetwork.NetworkingClient = pun;
        PunVoiceClient.ExistingInstance = new PunVoiceClient { Client = voice };
        Call("Start");
    }

    public static void Main(string[] args)
    {
        // With no argument the config folder is BepInEx/config, relative to the working directory.
        // Disposal at the end calls the plug-in's OnDestroy.
        using var host = new Host(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        for (string line; (line = Console.ReadLine()) != null;)
            host.Run(line);
    }

    public void Dispose() => Call("OnDestroy");

    /// <summary>
    /// Looks up a non-public instance method on Plugin and invokes it without arguments. If the
    /// name does not exist, Invoke is reached on null and throws.
    /// </summary>
    private void Call(string method) =>
        typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

    /// <summary>
    /// Each frame adds 0.1 s to the game clock but sleeps only 10 ms, so "wait 7" takes about 0.7 s
    /// of real time. Peers are serviced before Update, so an answer queued by a create reaches the
    /// client before the plug-in sees that frame.
    /// </summary>
    private void Frame()
    {
        Time.realtimeSinceStartupAsDouble += 0.1;
        Thread.Sleep(10);
        pun.LoadBalancingPeer.Service();
        voice.LoadBalancingPeer.Service();
        if (plugin.enabled)
            Call("Update");
    }

    /// <summary>
    /// The 0.05 margin absorbs drift from adding 0.1 many times. For example, "wait 1" sets end to
    /// start + 0.95: after 9 frames the clock is below it and after 10 it is not, so exactly 10
    /// frames run. The done check runs before each frame and ends the wait early.
    /// </summary>
    private void Wait(double seconds, Func<bool> done = null)
    {
        for (var end = Time.realtimeSinceStartupAsDouble + seconds - 0.05; Time.realtimeSinceStartupAsDouble < end && done?.Invoke() != true;)
            Frame();
    }

    public void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#'))
            return;
        // Only the word "voice" selects the voice client; anything else selects pun. That is why
        // kick always raises its event through pun.
        var client = words.Length > 1 && words[1] == "voice" ? voice : pun;
        var known = words.Length > 1 && words[1] is "pun" or "voice";
        try
        {
            switch (words[0])
            {
                case "servers":
                    // Replaces the server list in the order typed. "servers" with no address gives
                    // an empty list.
                    MasterServer.GameServers = words[1..];
                    break;
                case "create" when known && words.Length == 3:
                    client.OpCreateRoom(new EnterRoomParams { RoomName = words[2] });
                    // Waits up to 10 s of game time. The address printed is the one the client was
                    // redirected to.
                    Wait(10, () => client.InRoom);
                    Console.WriteLine(client.InRoom
                        ? $"{words[1]} joined {words[2]} on {client.LoadBalancingPeer.peerBase.ServerAddress}"
                        : $"{words[1]} did not join {words[2]}");
                    break;
                case "wait" when words.Length == 2:
                    // InvariantCulture makes "0.5" parse the same in every locale. Bad text throws
                    // FormatException, which is caught below and prints the usage.
                    Wait(double.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "event" when known && words.Length is 4 or 5:
                    Deliver(client, words[2], int.Parse(words[3]), words.Length == 5 ? words[4] : "");
                    break;
                case "kick" when words.Length == 2:
                    pun.OpRaiseEvent(203, null, new RaiseEventOptions { TargetActors = [int.Parse(words[1])] });
                    break;
                case "timeout" when known && words.Length == 2:
                    client.OnStatusChanged(StatusCode.TimeoutDisconnect);
                    break;
                case "menu":
                    // The builders run again on each "menu", adding fresh buttons under
                    // escapeMenu. Older ones stay in Buttons.
                    foreach (var build in MenuAPI.EscapeMenuBuilders)
                        build(escapeMenu);
                    Print("Escape menu", escapeMenu);
                    break;
                case "click" when words.Length > 1:
                    // Button text may contain spaces, as in "click Avoided Servers".
                    var text = string.Join(' ', words[1..]);
                    var page = REPOPopupPage.OpenedPage;
                    // Only buttons under the escape menu or the open page count. The last match
                    // wins, so the newest copy of a rebuilt button is pressed. With no match
                    // nothing happens.
                    MenuAPI.Buttons.LastOrDefault(button => button.text == text &&
                        (button.parent == escapeMenu || button.parent == page?.transform))?.onClick();
                    // Read again because onClick may have opened or closed a page.
                    page = REPOPopupPage.OpenedPage;
                    Print(page?.headerText ?? "No page is open", page?.transform);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }
        catch (FormatException)
        {
            Console.WriteLine(Usage);
        }
    }

    /// <summary>The game server delivers an event from ACTOR to the client.</summary>
    private static void Deliver(LoadBalancingClient client, string kind, int actor, string option)
    {
        // "pun=N" goes into the properties as punActorNumber, which only join and props send.
        // "inactive" only matters for leave, and any other option is ignored.
        var properties = new Hashtable();
        if (option.StartsWith("pun="))
            properties["punActorNumber"] = int.Parse(option[4..]);
        var data = new EventData { Sender = actor };
        switch (kind)
        {
            case "join":
                data.Code = EventCode.Join;
                data.Parameters[ParameterCode.PlayerProperties] = properties;
                break;
            case "leave":
                data.Code = EventCode.Leave;
                data.Parameters[ParameterCode.IsInactive] = option == "inactive";
                break;
            case "props":
                data.Code = EventCode.PropertiesChanged;
                data.Parameters[ParameterCode.Properties] = properties;
                break;
            case "data":
                // None of the stub client's cases takes code 1, so its room is left unchanged.
                data.Code = 1;
                break;
            default:
                throw new FormatException();
        }
        client.OnEvent(data);
    }

    /// <summary>
    /// Buttons print in the order they were made. A null parent prints the header alone.
    /// </summary>
    private static void Print(string header, Transform parent)
    {
        Console.WriteLine(header);
        foreach (var button in MenuAPI.Buttons.Where(button => parent != null && button.parent == parent))
            Console.WriteLine("  " + button.text);
    }
}
