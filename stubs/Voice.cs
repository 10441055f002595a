// Stand-in for Photon Voice: the voice client and the PUN voice component that holds it.
namespace Photon.Voice
{
    public class LoadBalancingTransport : Photon.Realtime.LoadBalancingClient { }
}

namespace Photon.Voice.Unity
{
    public class VoiceConnection : UnityEngine.MonoBehaviour
    {
        public LoadBalancingTransport Client;
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : Unity.VoiceConnection
    {
        public static PunVoiceClient ExistingInstance;
    }
}
