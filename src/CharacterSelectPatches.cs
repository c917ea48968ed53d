/*
 * Makes CharacterSelect refresh after each character-list update and lets it intercept clearing of
 * the character preview.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace BodyReplacer
{
    [HarmonyPatch(typeof(FejdStartup), "UpdateCharacterList")]
    internal static class CharacterSelectRefreshPatch
    {
        /// <summary>
        /// Runs ahead of other postfixes on this method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(FejdStartup __instance) => CharacterSelect.Refresh(__instance);
    }

    [HarmonyPatch(typeof(FejdStartup), "ClearCharacterPreview")]
    internal static class CharacterSelectPreviewPatch
    {
        /// <summary>
        /// Returning false skips the game's own ClearCharacterPreview.
        /// </summary>
        private static bool Prefix(FejdStartup __instance) => CharacterSelect.ClearPreview(__instance);
    }
}
