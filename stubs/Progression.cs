// Stand-in for the WorldAdvancementProgression plugin, an optional dependency: its
// Patch_TeleportWorld_Teleport.Prefix answers whether the player may use portals, as set with the
// example's --progression option.
using BepInEx;

namespace WorldAdvancementProgression
{
    [BepInPlugin("com.orianaventure.mod.WorldAdvancementProgression", "WorldAdvancementProgression", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }

    public static class Patch_TeleportWorld_Teleport
    {
        public static bool Allowed = true;

        public static bool Prefix(Player player) => Allowed;
    }
}
