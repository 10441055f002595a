using MenuLib;
using MenuLib.MonoBehaviors;

namespace ServerRepicker;

/// <summary>
/// The avoid list in the escape menu: clicking an address removes it, and while hosting one button
/// puts the current game servers on the list.
/// </summary>
internal static class AvoidListMenu
{
    private static REPOPopupPage page;

    internal static void Register()
    {
        MenuAPI.AddElementToEscapeMenu(parent => MenuAPI.CreateREPOButton("Avoided Servers", ShowPage, parent));
    }

    /// <summary>
    /// The page is built anew each time, so it always shows the list as it is.
    /// </summary>
    private static void ShowPage()
    {
        page?.ClosePage(true);
        page = MenuAPI.CreateREPOPopupPage("Avoided Servers", REPOPopupPage.PresetSide.Left);
        LossMonitor.GetHostedEndpoints(out var pun, out _);
        if (pun != null)
            page.AddElement(parent => MenuAPI.CreateREPOButton("Avoid This Server", AvoidHostedServers, parent));
        foreach (var ip in Plugin.Avoided.Entries)
            page.AddElementToScrollView(scrollView => MenuAPI.CreateREPOButton(ip, () =>
            {
                Plugin.Avoided.Remove(ip);
                ShowPage();
            }, scrollView).rectTransform);
        page.OpenPage(false);
    }

    private static void AvoidHostedServers()
    {
        LossMonitor.GetHostedEndpoints(out var pun, out var voice);
        foreach (var ip in new[] { pun, voice })
            if (ip != null && Plugin.Avoided.Add(ip))
                Plugin.Log.LogInfo($"Added game server {ip} to the avoid list.");
        ShowPage();
    }
}
