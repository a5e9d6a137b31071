using HarmonyLib;
using UnityEngine;

namespace OathboundAddon
{
    /// <summary>
    /// A wolf companion's AI obeys its stance on each update. Free Hunt keeps the game's own AI, Stay
    /// holds the wolf where it was told to stay, and Heel follows the player without a target.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class Patch_MonsterAI_UpdateAI
    {
        /// <summary>
        /// The stance is read from the wolf's ZDO, so every client sees the command given by its owner.
        /// A wolf with no stance stored takes the current one if it is the registered wolf, else Free Hunt.
        /// </summary>
        public static WolfStance GetStance(GameObject wolf)
        {
            WolfStance stance = OathboundAddonPlugin.ActiveCompanion != null && wolf == OathboundAddonPlugin.ActiveCompanion.gameObject ? OathboundAddonPlugin.CurrentStance : WolfStance.FreeHunt;
            ZDO zdo = wolf.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null ? (WolfStance)zdo.GetInt(OathboundAddonPlugin.ZdoStanceKey, (int)stance) : stance;
        }

        private static bool Prefix(MonsterAI __instance)
        {
            if (!OathboundAddonPlugin.IsWolfCompanion(__instance.gameObject)) return true;

            WolfStance stance = GetStance(__instance.gameObject);
            if (stance == WolfStance.FreeHunt) return true;

            if (OathboundAddonPlugin.TargetCreatureRef != null) OathboundAddonPlugin.TargetCreatureRef(__instance) = null;
            if (stance == WolfStance.Stay)
            {
                // The game's AI is skipped, so the wolf neither follows nor wanders from StayPosition.
                __instance.SetFollowTarget(null);
                return false;
            }
            // Heel runs the game's AI with no target; it only follows.
            return true;
        }
    }

    /// <summary>
    /// A wolf in Heel senses no target, so it never starts a fight.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget")]
    public static class Patch_BaseAI_CanSenseTarget
    {
        private static bool Prefix(BaseAI __instance, ref bool __result)
        {
            if (OathboundAddonPlugin.IsWolfCompanion(__instance.gameObject) && Patch_MonsterAI_UpdateAI.GetStance(__instance.gameObject) == WolfStance.Heel)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A HunterCompanion that wakes on this client is picked up at once, not only by the 1.5s search.
    /// </summary>
    [HarmonyPatch(typeof(Warrior.Mod.HunterCompanion), "Awake")]
    public static class Patch_HunterCompanion_Awake
    {
        private static void Postfix()
        {
            OathboundAddonPlugin.FindLocalHunterPet(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// The registered wolf's death clears the cached references and closes the command window.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class Patch_Character_OnDeath
    {
        private static void Postfix(Character __instance)
        {
            if (OathboundAddonPlugin.ActiveWolfCharacter == null || __instance != OathboundAddonPlugin.ActiveWolfCharacter) return;
            OathboundAddonPlugin.RegisterCompanion(null);
            OathboundAddonPlugin.CloseCommandWindow();
        }
    }

    /// <summary>
    /// While the command window is open, the camera leaves the cursor free.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class Patch_GameCamera_UpdateMouseCapture
    {
        private static bool Prefix()
        {
            return !OathboundAddonPlugin.IsWindowOpen;
        }
    }

    /// <summary>
    /// While the command window is open, the player's controls are blocked as with the inventory open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    public static class Patch_PlayerController_InInventoryEtc
    {
        private static void Postfix(ref bool __result)
        {
            if (OathboundAddonPlugin.IsWindowOpen) __result = true;
        }
    }

    /// <summary>
    /// A name set on the registered wolf through the SetName RPC is saved for later wolves.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "RPC_SetName")]
    public static class Patch_Tameable_RPC_SetName
    {
        private static void Postfix(Tameable __instance, string name)
        {
            if (OathboundAddonPlugin.ActiveCompanion != null && __instance.gameObject == OathboundAddonPlugin.ActiveCompanion.gameObject)
            {
                OathboundAddonPlugin.SaveWolfName(name);
            }
        }
    }
}
