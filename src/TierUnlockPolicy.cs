/*
 * Builds a recipe unlock policy from override text and an unlocked tier, and tracks one deferred
 * refresh. TryBuild checks the tier, parses the overrides, adds missing catalog entries at or
 * below the tier, then parses the merged sorted text again so rules and canonical come from one
 * parse. RecipeRefreshQueue keeps a pending flag and the first requested frame, releasing the
 * request only on a different frame.
 */
using System;
using System.Collections.Generic;

namespace RecipeGate
{
    public static class TierUnlockPolicy
    {
        public static bool TryBuild(
            string overrides,
            int tier,
            out Dictionary<string, string> rules,
            out string canonical,
            out string error)
        {
            rules = null;
            canonical = "";
            error = null;

            // An out-of-range tier fails before any parsing, leaving rules null.
            if (tier < 0 || tier > 7)
            {
                error = "Unlocked tier must be between 0 and 7; policy unchanged.";
                return false;
            }

            if (!PoliticaNucleo.TentarLerSobrescricoes(overrides, out rules, out canonical, out error))
            {
                return false;
            }

            // Tier 0 adds nothing, so the parsed overrides are returned unchanged.
            if (tier == 0)
            {
                return true;
            }

            foreach (KeyValuePair<string, Resultado> oficial in OfficialCatalog.CreateMap())
            {
                // Catalog entries of tier 0 are never added, and keys already in the overrides
                // keep their value; for example, tier 2 adds the missing tier 1 and tier 2
                // entries.
                if (oficial.Value.Tier > 0 &&
                    oficial.Value.Tier <= tier &&
                    !rules.ContainsKey(oficial.Key))
                {
                    rules.Add(oficial.Key, "nokey");
                }
            }

            List<string> ordenadas = new List<string>(rules.Keys);
            // The sort fixes the text order whatever order the dictionary yields.
            ordenadas.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> partes = new List<string>();
            foreach (string nome in ordenadas)
            {
                partes.Add(nome + "=" + rules[nome]);
            }

            return PoliticaNucleo.TentarLerSobrescricoes(
                string.Join(",", partes.ToArray()),
                out rules,
                out canonical,
                out error);
        }
    }

    public sealed class RecipeRefreshQueue
    {
        private bool pending;
        private int scheduledFrame;

        public void Schedule(int frame)
        {
            // Repeated calls keep the first frame, so a burst of requests does not push the
            // refresh later.
            if (!pending)
            {
                scheduledFrame = frame;
            }

            pending = true;
        }

        public bool TryConsume(int frame)
        {
            // For example, Schedule(5) then TryConsume(5) returns false, while TryConsume(6)
            // returns true.
            if (!pending || frame == scheduledFrame)
            {
                return false;
            }

            pending = false;
            return true;
        }

        public void Reset()
        {
            pending = false;
        }
    }

    public static class Tipo
    {
        public const int Qualquer = 0;
        public const int Corte = 1;
        public const int Escavacao = 2;
    }
}
