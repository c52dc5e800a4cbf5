using System;
using HarmonyLib;

namespace RecipeGate
{
    // Joins the plugin to the game's life cycle: world map, connections, world exit and console.

    /// <summary>
    /// The server builds the map once per world, when the world's spawn system wakes, and asks for
    /// the world key to be published. A client only remembers the spawn system while it waits for
    /// the server policy.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    static class SpawnSystemAwakeMapaPatch
    {
        static void Postfix(SpawnSystem __instance)
        {
            try
            {
                if (RecipeGatePlugin.IsServer())
                {
                    if (!Mapa.Pronto) Mapa.Construir(__instance);
                    RecipeGatePlugin.Instancia.PedirTrava();
                }
                else RecipeGatePlugin.GuardarSpawnSystem(__instance);
            }
            catch (Exception e) { RecipeGatePlugin.Log.LogError("failed to prepare the world policy: " + e); }
        }
    }

    // Every new connection gets RecipeGate's channels and sends the version.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class NovaConexaoPatch
    {
        static void Postfix(ZNetPeer peer)
        {
            Network.RegisterPeer(peer);
        }
    }

    /// <summary>
    /// Returning false skips the game's peer info handling, so a client that never passed the
    /// version check is not let into the world.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class PeerInfoPatch
    {
        static bool Prefix(ZRpc rpc)
        {
            return Network.AllowPeerInfo(rpc);
        }
    }

    // Leaving the world saves the shared discovery and forgets the map and the policy.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    static class SaidaDoMundoPatch
    {
        static void Postfix()
        {
            RecipeGatePlugin.EsquecerMundo();
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class ComandoDoConsolePatch
    {
        static void Postfix()
        {
            new Terminal.ConsoleCommand("recipegate", "RecipeGate diagnosis; \"recipegate simulate\" walks the progression tier by tier.", args =>
            {
                if (args.Args.Length > 1 && string.Equals(args.Args[1], "simulate", StringComparison.OrdinalIgnoreCase)) RecipeGatePlugin.Simular(args.Context);
                else RecipeGatePlugin.Diagnostico(args.Context);
            });
        }
    }
}
