/*
 * Entry point of the BepInEx plugin. It creates the log and the avoid list stored in the config
 * folder, applies every Harmony patch in the assembly, and registers the menu only when the
 * optional menu library is loaded. Each frame it ticks ServerOffer, LossMonitor and
 * ServerSelection in that order, and on destroy it removes its patches and clears the loss state.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerRepicker;

[BepInPlugin(Guid, "ServerRepicker", "1.2.1")]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Guid = "veltafen.serverrepicker";

    internal static AvoidList Avoided { get; private set; }
    internal static ManualLogSource Log { get; private set; }

    private Harmony patches;

    private void Start()
    {
        Log = Logger;
        Avoided = new AvoidList(Path.Combine(Paths.ConfigPath, "ServerRepicker", "avoid-ips.txt"),
            message => Logger.LogWarning(message));
        patches = new Harmony(Guid);

        try
        {
            patches.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("ServerRepicker is ready.");
        }
        catch (System.Exception exception)
        {
            // Any patches applied before the failure are removed, and the component is disabled so
            // Update no longer ticks half-hooked code.
            patches.UnpatchSelf();
            Logger.LogError("Could not install the server selection hooks: " + exception);
            enabled = false;
            return;
        }

        // The menu library is a soft dependency, so the menu is registered only when it is loaded.
        if (Chainloader.PluginInfos.ContainsKey("nickklmao.menulib"))
            try { RegisterMenu(); }
            catch (System.Exception exception)
                { Logger.LogWarning("Could not register the server list menu: " + exception); }
    }

    /// <summary>
    /// NoInlining keeps the reference to AvoidListMenu in its own method, so that type is only
    /// loaded when the menu library is present.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static void RegisterMenu() => AvoidListMenu.Register();

    private void Update()
    {
        ServerOffer.Tick();
        LossMonitor.Tick();
        ServerSelection.Tick();
    }

    private void OnDestroy()
    {
        patches?.UnpatchSelf();
        LossMonitor.Reset();
    }
}
