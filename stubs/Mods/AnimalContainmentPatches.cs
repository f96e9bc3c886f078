// Stands in for the pasture mod's boundary check: it blocks every character it is asked about.
using System.Runtime.CompilerServices;

namespace PastureBounds
{
    public static class AnimalContainmentPatches
    {
        // Kept out of its callers, so that they go through the Harmony patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldBlockCharacter(Character character) => character != null;
    }
}
