/*
 * Applies the lock decision to the game through Harmony patches. Gate decides for each recipe or
 * piece, and the patches make requirement checks fail, drop locked entries from the build and
 * crafting lists, and stop placement. Requirement checks are patched twice: a prefix skips the
 * original for locked entries, and a postfix that runs last turns a true result set by other
 * patches back to false. Errors in prefixes and requirement postfixes fail closed, while errors
 * during list filtering are only logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RecipeGate
{
    internal static class Gate
    {
        /// <summary>
        /// Empty names are never locked, and nothing is locked while the add-on is off. While the
        /// client still waits for the server policy, every named entry counts as locked. Otherwise
        /// Nucleo.DeveSegurar decides, using RecipeGatePlugin.ChaveDoMaterial and TemChave; the key it
        /// returns is not used here.
        /// </summary>
        internal static bool Locked(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (!RecipeGatePlugin.Ligado()) return false;
            if (RecipeGatePlugin.EsperandoMapa()) return true;
            string key;
            return Nucleo.DeveSegurar(prefab, RecipeGatePlugin.ChaveDoMaterial, RecipeGatePlugin.TemChave, out key);
        }

        /// <summary>
        /// Decided by the prefab name of the recipe's output item; a recipe without an item is
        /// never locked.
        /// </summary>
        internal static bool IsRecipeLocked(Recipe recipeEntry)
        {
            if (recipeEntry == null || recipeEntry.m_item == null) return false;
            return Locked(PrefabNames.Get(recipeEntry.m_item.gameObject));
        }

        internal static bool IsPieceLocked(Piece pieceDef)
        {
            if (pieceDef == null) return false;
            string prefab = PrefabNames.Get(pieceDef.gameObject);
            // Free vanilla actions are never locked.
            if (OfficialCatalog.IsFreeVanillaAction(prefab)) return false;
            return Locked(prefab);
        }

        /// <summary>
        /// Calls the player's UpdateKnownRecipesList through reflection so a new policy takes
        /// effect in the recipe list at once. The method is looked up once and cached, and if it is
        /// not found the call does nothing.
        /// </summary>
        internal static void RefreshRecipes(Player player)
        {
            if (player == null) return;
            try
            {
                if (_refresh == null)
                {
                    _refresh = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
                    if (_refresh == null) return;
                }
                _refresh.Invoke(player, null);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogWarning("could not rebuild the recipe list: " + ex.Message);
            }
        }

        private static MethodInfo _refresh;
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class HaveRequirementsRecipePatch
    {
        private static bool Prefix(Recipe recipe, ref bool __result)
        {
            try
            {
                // Returning false skips the original method, so the false result stands.
                if (!Gate.IsRecipeLocked(recipe)) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to evaluate the recipe (" + ex.Message + "); fail-closed."); __result = false; return false; }
        }

        // Runs after other patches, including the one named in HarmonyAfter, so a true result they
        // produced is checked again. On an exception the result is forced to false only while the
        // add-on is on.
        [HarmonyAfter("Azumatt.AzuCraftyBoxes")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Recipe recipe, ref bool __result)
        {
            try
            {
                if (__result && Gate.IsRecipeLocked(recipe)) __result = false;
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to reassert the recipe lock; fail-closed: " + ex.Message); if (RecipeGatePlugin.Ligado()) __result = false; }
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class HaveRequirementsPiecePatch
    {
        private static bool Prefix(Piece piece, ref bool __result)
        {
            try
            {
                if (!Gate.IsPieceLocked(piece)) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to evaluate the piece (" + ex.Message + "); fail-closed."); __result = false; return false; }
        }

        // Same recheck as for recipes: a true result from earlier patches is overturned for locked
        // pieces.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("Azumatt.AzuCraftyBoxes")]
        private static void Postfix(Piece piece, ref bool __result)
        {
            try
            {
                if (__result && Gate.IsPieceLocked(piece)) __result = false;
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to reassert the piece lock; fail-closed: " + ex.Message); if (RecipeGatePlugin.Ligado()) __result = false; }
        }
    }

    /// <summary>
    /// Removes locked pieces from the available set and from each per-category list after the table
    /// rebuilds them. Private fields are reached through Traverse, and a null field is skipped.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class LockedPieceAvailabilityPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance)
        {
            try
            {
                Traverse state = Traverse.Create(__instance);
                HashSet<Piece> available = state.Field("m_availablePieces").GetValue<HashSet<Piece>>();
                List<List<Piece>> buckets = state.Field("m_availablePiecesByCategory").GetValue<List<List<Piece>>>();
                if (available != null) available.RemoveWhere(piece => Gate.IsPieceLocked(piece));
                if (buckets == null) return;
                for (int c = 0; c < buckets.Count; c++)
                {
                    List<Piece> bucket = buckets[c];
                    if (bucket == null) continue;
                    // Walks backwards so that RemoveAt does not skip the entry after a removed
                    // one.
                    for (int i = bucket.Count - 1; i >= 0; i--) if (Gate.IsPieceLocked(bucket[i])) bucket.RemoveAt(i);
                }
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogWarning("failed to filter the hammer: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(PieceTable), "IsPieceAvailable")]
    internal static class LockedPieceAvailabilityCheckPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Piece piece, ref bool __result)
        {
            try { if (__result && Gate.IsPieceLocked(piece)) __result = false; }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to reassert piece availability; fail-closed: " + ex.Message); if (RecipeGatePlugin.Ligado()) __result = false; }
        }
    }

    /// <summary>
    /// Blocks placement itself, so a locked piece cannot be placed even if it still appears in the
    /// build list.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
    internal static class LockedPiecePlacementPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Piece piece, ref bool __result)
        {
            try { if (!Gate.IsPieceLocked(piece)) return true; __result = false; return false; }
            catch (Exception ex) { RecipeGatePlugin.Log.LogError("failed to evaluate piece placement (" + ex.Message + "); fail-closed."); __result = false; return false; }
        }
    }

    /// <summary>
    /// Removes locked recipes from the list the player receives, walking backwards so removals do
    /// not shift entries not yet visited.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class WorkbenchListPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref List<Recipe> available)
        {
            try
            {
                if (available == null || available.Count == 0) return;
                for (int i = available.Count - 1; i >= 0; i--) if (Gate.IsRecipeLocked(available[i])) available.RemoveAt(i);
            }
            catch (Exception ex) { RecipeGatePlugin.Log.LogWarning("failed to filter the crafting station: " + ex.Message); }
        }
    }
}
