// Stands in for the hired-NPC mod's detection API.
namespace ValheimNpc
{
    public static class VikingsApi
    {
        public static bool IsViking(Character character) => character.GetComponent(typeof(VikingNpc)) != null;
    }
}
