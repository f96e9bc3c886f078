// Stands in for the hired-NPC mod's component that marks a hired NPC.
namespace ValheimNpc
{
    public class VikingNpc : UnityEngine.MonoBehaviour
    {
    }
}
