using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// A good catch, said to the people who could see it.
    ///
    /// Valheim has no event for a player landing a fish. So the catcher announces it
    /// themselves the moment the fish is in: a routed RPC to everyone, and each receiving client
    /// shows it as a message in the corner of the screen, but only in range, and never to the
    /// catcher themselves. The chat window is never touched — peers' messages belong there.
    /// </summary>
    internal static class CatchNews
    {
        const string Rpc = "VDW_Landed";
        const float NearbyMetres = 50f;

        public static void Send(Player player, FishDefinition fish, float kg, int variant = 0)
        {
            if (ZRoutedRpc.instance == null || BossFish.IsBoss(fish.Id)
                || !string.IsNullOrWhiteSpace(fish.CatchBait)) return; // only in real games, only ordinary fish
            // Now that there are kinds to catch, the kind goes into the line too.
            string marked = variant != 0 ? RareFish.Name(variant).ToLowerInvariant() + " " : "";
            string line = player.GetPlayerName() + " landed a "
                          + Units.Kg(kg) + " " + marked + fish.Name + "!";
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, Rpc, new object[] { line, player.transform.position });
        }

        /// <summary>The catch, as another player heard it.</summary>
        static void OnLanded(long sender, string text, Vector3 at)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender == ZNet.GetUID()) return; // the RPC goes to everyone, the catcher included
            if (Vector3.Distance(me.transform.position, at) > NearbyMetres) return;
            me.Message(MessageHud.MessageType.TopLeft, text);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class RegisterRpc
        {
            static void Postfix()
            {
                // Everyone may send; the receiver drops its own catches and distant ones.
                ZRoutedRpc.instance?.Register<string, Vector3>(Rpc, OnLanded);
            }
        }
    }
}
