// Stand-in for Photon PUN's PhotonNetwork: the state of the client the game connects with.
using Photon.Realtime;

namespace Photon.Pun;

public static class PhotonNetwork
{
    public static LoadBalancingClient NetworkingClient;
    public static bool OfflineMode;

    public static bool InRoom => NetworkingClient?.InRoom == true;
    public static Room CurrentRoom => NetworkingClient?.CurrentRoom;
    public static Player LocalPlayer => NetworkingClient?.LocalPlayer;
    public static bool IsMasterClient => InRoom && LocalPlayer.ActorNumber == 1;
}
