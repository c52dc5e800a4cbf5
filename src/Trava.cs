/*
 * Four Harmony patches hide and block locked content, each asking Gate whether a recipe or piece
 * is locked. Two postfixes strip locked entries from the lists the crafting station and build menu
 * show, a third turns piece availability off, and a prefix vetoes placement before the game's
 * method runs. The list filters only log on error, while the availability and placement patches
 * treat an error as locked.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace RecipeGate
{
    // Removes locked recipes from the list the crafting station shows.
    // This shrinks the menu.
    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    static class ListaDaBancadaPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after other postfixes on the same method that have
        /// higher priority, so it filters the list those patches leave.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ref List<Recipe> available)
        {
            try
            {
                if (available == null || available.Count == 0) return;

                // Walking from the end keeps the indices still to be visited valid after RemoveAt.
                // For example, with [A, B, C] and C locked, removing index 2 leaves A and B at 0
                // and 1 for the next steps.
                for (int i = available.Count - 1; i >= 0; i--)
                {
                    if (Gate.IsRecipeLocked(available[i]))
                        available.RemoveAt(i);
                }
            }
            catch (Exception e)
            {
                // This is presentation only. A failure here must not take down the client.
                RecipeGatePlugin.Log.LogWarning($"failed to filter the crafting station: {e.Message}");
            }
        }
    }

    // The build (hammer) menu is filled in by UpdateAvailable.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    static class ListaDoMarteloPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(PieceTable __instance)
        {
            try
            {
                // Traverse reads the two non-public fields by name through reflection, and both
                // collections are changed in place.
                var trav = Traverse.Create(__instance);
                var todas = trav.Field("m_availablePieces").GetValue<HashSet<Piece>>();
                var porCategoria = trav.Field("m_availablePiecesByCategory")
                    .GetValue<List<List<Piece>>>();

                if (todas != null)
                    todas.RemoveWhere(piece => Gate.IsPieceLocked(piece));

                // The full set above is filtered even when the per-category lists are null.
                if (porCategoria == null) return;
                for (int c = 0; c < porCategoria.Count; c++)
                {
                    var lista = porCategoria[c];
                    if (lista == null) continue;
                    for (int i = lista.Count - 1; i >= 0; i--)
                    {
                        if (Gate.IsPieceLocked(lista[i])) lista.RemoveAt(i);
                    }
                }
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogWarning($"failed to filter the hammer: {e.Message}");
            }
        }
    }

    // Last-chance safety net for the hammer.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.IsPieceAvailable))]
    static class DisponibilidadeDaPecaPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Piece piece, ref bool __result)
        {
            try
            {
                // A piece already unavailable is left as it is, so Gate is consulted only for
                // pieces the game would allow.
                if (!__result) return;
                if (Gate.IsPieceLocked(piece)) __result = false;
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogError($"failed to reassert piece availability; fail-closed: {e.Message}");
                // Only when RecipeGatePlugin.Ligado() returns true does an error mark the piece
                // unavailable. Otherwise the game's answer stands.
                if (RecipeGatePlugin.Ligado()) __result = false;
            }
        }
    }

    // The veto. Runs before the piece is placed.
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece), new Type[] { typeof(Piece) })]
    static class ColocacaoDaPecaPatch
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Piece piece, ref bool __result)
        {
            try
            {
                // Returning true lets TryPlacePiece run normally. Returning false skips the
                // original method, so __result becomes the caller's answer.
                if (!Gate.IsPieceLocked(piece)) return true;
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                RecipeGatePlugin.Log.LogError($"failed to evaluate piece placement ({e.Message}); fail-closed.");
                // Any error blocks the placement, whatever the state of the plugin.
                __result = false;
                return false;
            }
        }
    }
}
