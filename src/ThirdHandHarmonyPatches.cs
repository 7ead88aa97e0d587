/*
 * Connects the third-hand mod to the game through Harmony patches and a settings-tab component.
 * Key states for the grab and drop keys are written into shared ButtonInput objects, which the
 * GetButton prefix returns for the ThirdHand and ThirdHandThrow names, with an always-false
 * Hand-Swap button while grab is on the middle mouse button. Other patches start interactions on
 * hand 2, pass that hand's sprites and LateUpdate ticks to the mod's chimera logic, and give it
 * hand 1's cosmetic. Start and OnEnable postfixes hand menus, perk machines, vending machines and
 * roach traders to the mod instance.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WhiteKnuckleThirdHandMod
{
    /// <summary>
    /// Settings-tab component that shows the three bound keys; a label reads PRESS ANY KEY... while
    /// the mod is listening for that binding, and otherwise shows the key's formatted name.
    /// </summary>
    public class ThirdHandTabController : MonoBehaviour
    {
        public TMP_Text grabValueText;
        public TMP_Text dropValueText;
        public TMP_Text transferValueText;

        private void OnEnable()
        {
            RefreshLabels();
        }

        /// <summary>
        /// Refreshing every frame lets the labels follow a rebind as soon as the mod's listening
        /// target or key changes, with no callback from the mod.
        /// </summary>
        private void Update()
        {
            RefreshLabels();
        }

        public void RefreshLabels()
        {
            ThirdHandPillMod mod = ThirdHandPillMod.Instance;
            // With no mod instance the labels keep whatever text they already had.
            if (mod == null) return;

            if (grabValueText != null)
            {
                grabValueText.text = mod.ListeningTarget == "grab" ? "PRESS ANY KEY..." : mod.FormatKeyNameEn(mod.GrabKey);
            }
            if (dropValueText != null)
            {
                dropValueText.text = mod.ListeningTarget == "drop" ? "PRESS ANY KEY..." : mod.FormatKeyNameEn(mod.DropKey);
            }
            if (transferValueText != null)
            {
                transferValueText.text = mod.ListeningTarget == "transfer" ? "PRESS ANY KEY..." : mod.FormatKeyNameEn(mod.TransferKey);
            }
        }
    }

    internal static class ThirdHandHarmonyPatches
    {
        /// <summary>
        /// Button state is written by reflection into the property backing fields; if a lookup
        /// fails the field is null and ?. skips that write.
        /// </summary>
        private static readonly FieldInfo FiPressed = AccessTools.Field(typeof(InputManager.ButtonInput), "<Pressed>k__BackingField");
        private static readonly FieldInfo FiDown = AccessTools.Field(typeof(InputManager.ButtonInput), "<Down>k__BackingField");
        private static readonly FieldInfo FiUp = AccessTools.Field(typeof(InputManager.ButtonInput), "<Up>k__BackingField");
        /// <summary>
        /// StartInteraction(int) is looked up once, and ActionsPostfix calls it through reflection
        /// with hand index 2.
        /// </summary>
        private static readonly MethodInfo MiStartInteraction = AccessTools.Method(typeof(ENT_Player), "StartInteraction", new System.Type[] { typeof(int) });

        // ---------------------------------------------------------------
        // Reused ButtonInput static instances so we don't allocate garbage
        // every frame per caller. The values are updated each Update frame.
        // ---------------------------------------------------------------
        private static InputManager.ButtonInput thirdHandButton;
        private static InputManager.ButtonInput thirdHandThrowButton;
        private static InputManager.ButtonInput blockedSwapButton;

        /// <summary>
        /// Creates the three buttons on the first call, then overwrites their Pressed, Down and Up
        /// values from Unity's Input for the current frame.
        /// </summary>
        public static void UpdateThirdHandInputState()
        {
            if (thirdHandButton == null)       thirdHandButton      = new InputManager.ButtonInput { name = "ThirdHand" };
            if (thirdHandThrowButton == null)  thirdHandThrowButton = new InputManager.ButtonInput { name = "ThirdHandThrow" };
            if (blockedSwapButton == null)     blockedSwapButton    = new InputManager.ButtonInput { name = "Hand-Swap" };

            ThirdHandPillMod mod = ThirdHandPillMod.Instance;

            // While paused, rebinding, choking or betrayal-locked, all third-hand inputs
            // report false.
            bool inputBlocked = (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)
                                || (mod != null && (mod.IsRebinding || mod.IsChoking || mod.IsBetrayalLocked));

            // Without a mod instance the defaults are middle mouse (Mouse2) for grab and Mouse4
            // for throw.
            KeyCode grabKey = mod != null ? mod.GrabKey : KeyCode.Mouse2;
            KeyCode throwKey = mod != null ? mod.DropKey : KeyCode.Mouse4;

            // Blocking forces every value false even while the key is physically held, so after
            // unpausing a held key reports Pressed again but no Down, since GetKeyDown is only
            // true on the press frame.
            FiPressed?.SetValue(thirdHandButton,      !inputBlocked && Input.GetKey(grabKey));
            FiDown?.SetValue(thirdHandButton,         !inputBlocked && Input.GetKeyDown(grabKey));
            FiUp?.SetValue(thirdHandButton,           !inputBlocked && Input.GetKeyUp(grabKey));

            // The throw button follows the mod's DropKey.
            FiPressed?.SetValue(thirdHandThrowButton, !inputBlocked && Input.GetKey(throwKey));
            FiDown?.SetValue(thirdHandThrowButton,    !inputBlocked && Input.GetKeyDown(throwKey));
            FiUp?.SetValue(thirdHandThrowButton,      !inputBlocked && Input.GetKeyUp(throwKey));

            // The swap substitute never reports any press; GetButtonPrefix only hands it out while
            // grab is on Mouse2.
            FiPressed?.SetValue(blockedSwapButton, false);
            FiDown?.SetValue(blockedSwapButton, false);
            FiUp?.SetValue(blockedSwapButton, false);
        }

        // ---------------------------------------------------------------
        // Input remapping via Harmony prefix
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(InputManager), "GetButton", new System.Type[] { typeof(string) })]
        [HarmonyPrefix]
        public static bool GetButtonPrefix(string name, ref InputManager.ButtonInput __result)
        {
            // Returning false makes Harmony skip the original GetButton and return __result; a
            // null button is filled first, so a query before any update still gets a real object.
            if (name == "ThirdHand")
            {
                if (thirdHandButton == null) UpdateThirdHandInputState();
                __result = thirdHandButton;
                return false;
            }
            if (name == "ThirdHandThrow")
            {
                if (thirdHandThrowButton == null) UpdateThirdHandInputState();
                __result = thirdHandThrowButton;
                return false;
            }
            // If grab is on any other key, Hand-Swap falls through to the game's own lookup.
            if (name == "Hand-Swap")
            {
                // When grab is bound to the middle mouse button, hand swapping is blocked
                // so it doesn't fire while the third-hand key is used.
                ThirdHandPillMod mod = ThirdHandPillMod.Instance;
                if (mod != null && mod.GrabKey == KeyCode.Mouse2)
                {
                    if (blockedSwapButton == null) UpdateThirdHandInputState();
                    __result = blockedSwapButton;
                    return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------------------
        // Interaction routing for the third hand
        // ---------------------------------------------------------------
        
        [HarmonyPatch(typeof(ENT_Player), "Actions")]
        [HarmonyPostfix]
        public static void ActionsPostfix(ENT_Player __instance)
        {
            // Players with two or fewer hands have no index 2, so the interaction call is skipped
            // for them.
            if (__instance == null || __instance.hands == null || __instance.hands.Length <= 2) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            ThirdHandPillMod mod = ThirdHandPillMod.Instance;
            if (mod != null && mod.IsRebinding) return;
            // After each unpaused, non-rebinding Actions run, the player is asked to start an
            // interaction for hand index 2.
            MiStartInteraction?.Invoke(__instance, new object[] { 2 });
        }

        // ---------------------------------------------------------------
        // Hand sprite handling: force chimera sprite + fully empty items
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(ENT_Player.Hand), "SetSprite", new System.Type[] { typeof(Sprite), typeof(Sprite) })]
        [HarmonyPrefix]
        public static void HandSetSpritePrefix(ENT_Player.Hand __instance, Sprite background)
        {
            // Only the background sprite of hand id 2 is recorded, as the mod's base sprite for
            // the chimera update.
            if (__instance != null && __instance.id == 2 && background != null)
            {
                ThirdHandPillMod.Instance?.RecordThirdHandBaseSprite(background);
            }
        }

        [HarmonyPatch(typeof(Hand_Base), "ProcessCosmetics")]
        [HarmonyPrefix]
        public static bool HandBaseProcessCosmeticsPrefix(Hand_Base __instance)
        {
            if (__instance != null && __instance.hand != null && __instance.hand.id == 2)
            {
                // An empty hand 2 skips the game's cosmetic processing entirely; with an item
                // held, the original runs.
                if (__instance.hand.GetHandItem() == null)
                {
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Hand_Base), "LateUpdate")]
        [HarmonyPostfix]
        public static void HandBaseLateUpdatePostfix(Hand_Base __instance)
        {
            // Both this and the player LateUpdate postfix call UpdateThirdHandChimera, so it can
            // run more than once per frame for the same player.
            if (__instance != null && __instance.hand != null && __instance.hand.id == 2)
            {
                ThirdHandPillMod.Instance?.UpdateThirdHandChimera(__instance.hand.GetPlayer());
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "LateUpdate")]
        [HarmonyPostfix]
        public static void PlayerLateUpdatePostfix(ENT_Player __instance)
        {
            if (__instance == null || __instance.hands == null || __instance.hands.Length <= 2) return;
            ThirdHandPillMod.Instance?.UpdateThirdHandChimera(__instance);
        }
        
        [HarmonyPatch(typeof(CL_CosmeticManager), "GetCosmeticInHand", new System.Type[] { typeof(int) })]
        [HarmonyPrefix]
        public static void GetCosmeticInHandPrefix(ref int i)
        {
            // Any hand index of 2 or more is read as hand 1: for example, i = 2 becomes 1 and
            // returns hand 1's cosmetic.
            if (i >= 2) i = 1;
        }

        // ---------------------------------------------------------------
        // Menu Injection
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(UI_TabGroup), "OnEnable")]
        [HarmonyPostfix]
        public static void TabGroupOnEnablePostfix(UI_TabGroup __instance)
        {
            // Patched on both OnEnable and Start, so TryInjectControlsTab may be called twice for
            // the same tab group.
            ThirdHandPillMod.Instance?.TryInjectControlsTab(__instance);
        }

        [HarmonyPatch(typeof(UI_TabGroup), "Start")]
        [HarmonyPostfix]
        public static void TabGroupStartPostfix(UI_TabGroup __instance)
        {
            ThirdHandPillMod.Instance?.TryInjectControlsTab(__instance);
        }

        [HarmonyPatch(typeof(OS_Computer_Interface), "Start")]
        [HarmonyPostfix]
        public static void PerkMachineStartPostfix(OS_Computer_Interface __instance)
        {
            // Each perk machine's Start hands the machine to the mod; with no mod instance it is
            // skipped.
            ThirdHandPillMod.Instance?.OnPerkMachineStarted(__instance);
        }

        [HarmonyPatch(typeof(ENV_VendingMachine), "Start")]
        [HarmonyPostfix]
        public static void VendingMachineStartPostfix(ENV_VendingMachine __instance)
        {
            ThirdHandPillMod.Instance?.OnVendingMachineStarted(__instance);
        }

        [HarmonyPatch(typeof(ENV_RoachTrader), "Start")]
        [HarmonyPostfix]
        public static void RoachTraderStartPostfix(ENV_RoachTrader __instance)
        {
            ThirdHandPillMod.Instance?.OnRoachTraderStarted(__instance);
        }
    }
}
