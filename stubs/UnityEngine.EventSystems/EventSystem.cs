// Stand-in for the Unity engine (UnityEngine.EventSystems): src/ only names the namespace.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}
