/*
 * Adds a capsule item to the game and, once five capsules are eaten, gives the player a third hand
 * that then works against them. Awake binds three configurable keys, applies the Harmony patches
 * in ThirdHandHarmonyPatches and subscribes to scene loads. Start loads the capsule mesh and
 * textures and builds the sound clips in code. From then on Update handles key rebinding and
 * refreshes the patch input state. It builds the capsule templates lazily and scans the level
 * every 1.5 seconds to drop one capsule beside each perk terminal, vending machine, trader and
 * ration vendor. Once unlocked it either grafts a third hand onto a two-handed player or runs the
 * choke and mischief behaviours. Those behaviours share warning flags and timers, each checking
 * the others' flags before acting, and the patched LateUpdate calls UpdateThirdHandChimera to draw
 * the third hand from halves of the two real hands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WhiteKnuckleThirdHandMod
{
    /// <summary>
    /// The single plugin component; every piece of mod state lives on this instance, and the
    /// Harmony patch class reaches it through the static Instance property.
    /// </summary>
    [BepInPlugin("com.daltavan.whiteknuckle.somethingcapsule", "SomethingCapsule", "1.6.0")]
    public class ThirdHandPillMod : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake, so patches that run after Awake can call back into this
        /// object; it stays null until then.
        /// </summary>
        public static ThirdHandPillMod Instance { get; private set; }
        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this plugin applied.
        /// </summary>
        private Harmony harmony;

        // Bindable keys
        private ConfigEntry<KeyCode> cfgGrabKey;
        private ConfigEntry<KeyCode> cfgDropKey;
        private ConfigEntry<KeyCode> cfgTransferKey;

        /// <summary>
        /// Each key property falls back to its default while the config entry is still null, so
        /// patches that read keys before Awake has bound them still get a usable value.
        /// </summary>
        public KeyCode GrabKey => cfgGrabKey != null ? cfgGrabKey.Value : KeyCode.Mouse2;
        public KeyCode DropKey => cfgDropKey != null ? cfgDropKey.Value : KeyCode.Mouse4;
        public KeyCode TransferKey => cfgTransferKey != null ? cfgTransferKey.Value : KeyCode.Mouse3;

        /// <summary>
        /// Holds "grab", "drop" or "transfer" while the settings tab waits for a new key, and null
        /// otherwise; Update checks it first and skips gameplay while it is set.
        /// </summary>
        public string ListeningTarget { get; private set; } = null;
        public bool IsRebinding => ListeningTarget != null;

        /// <summary>
        /// Counts capsules eaten in the current level; it is reset to zero on single-mode or menu
        /// scene loads together with ThirdHandUnlocked.
        /// </summary>
        public int PillsEaten { get; private set; } = 0;
        /// <summary>
        /// Set by OnPillEaten when the count reaches PillsRequired; Update only grafts and drives
        /// the hostile hand while this is true.
        /// </summary>
        public bool ThirdHandUnlocked { get; private set; } = false;
        /// <summary>
        /// Eating stops once the hand is unlocked or after PillsRequired pills.
        /// </summary>
        public bool CanEatMorePills => !ThirdHandUnlocked && PillsEaten < PillsRequired;

        /// <summary>
        /// World prefab for the capsule, built by EnsurePillTemplates; while it is null Update
        /// keeps retrying the build whenever the game's base asset database exists.
        /// </summary>
        private Item_Object pillItemTemplate;
        /// <summary>
        /// Hand-item template assigned to the capsule's item data as its handItemAsset, so holding
        /// a capsule shows this object in hand.
        /// </summary>
        private PillHandItem pillHandTemplate;
        /// <summary>
        /// Mesh parsed from Capsule.obj; when it is null the world template uses a scaled primitive
        /// capsule instead.
        /// </summary>
        private Mesh pillMesh;
        /// <summary>
        /// Sprite texture drawn in the player's hand; the PNG is loaded with point filtering, and
        /// the fallback is a fully transparent texture.
        /// </summary>
        private Texture2D pillHandTexture;
        private Texture2D pillWorldTexture;
        // audio clips
        private AudioClip swallowSound;
        /// <summary>
        /// All four clips are synthesised once in Start and played through PlayAudioClip2D, which
        /// skips null clips.
        /// </summary>
        private AudioClip mutateSound;
        private AudioClip chokeGrabSound;
        private AudioClip struggleHitSound;
        /// <summary>
        /// Last mouse button pressed during a choke, 0 or 1; -1 means no press yet, so the first
        /// press of each choke always scores the lower value.
        /// </summary>
        private int lastStruggleButton = -1;
        /// <summary>
        /// Used as the prefab name, the item's prefabName and the console argument for summoning a
        /// capsule.
        /// </summary>
        private const string PillPrefabName = "item_capsule";
        /// <summary>
        /// Five capsules unlock the hand; CanEatMorePills also stops counting at this number.
        /// </summary>
        private const int PillsRequired = 5;

        /// <summary>
        /// Becomes true once the console command is registered or handed to the other loaded mod,
        /// so the retries in Start, Update and OnSceneLoaded stop.
        /// </summary>
        private bool consoleRegistered = false;
        /// <summary>
        /// Instance ids of settings tab groups already handled, so the THIRD HAND tab is added at
        /// most once per tab group object.
        /// </summary>
        private readonly HashSet<int> injectedTabGroups = new HashSet<int>();
        /// <summary>
        /// Keys are instance ids of machines, traders and vendors that already received a capsule.
        /// The set is cleared on a single or menu load; additive loads keep it.
        /// </summary>
        private readonly HashSet<int> spawnedPerkMachines = new HashSet<int>();

        // --- Input reflection fields ---
        private static readonly FieldInfo fiViewSwayInitialPos =
            AccessTools.Field(typeof(ViewSway), "initialPosition");
        /// <summary>
        /// Private fields of the game's player, reached through Harmony's AccessTools;
        /// TryAddNativeThirdHand reads these two-slot arrays and replaces them with three-slot
        /// arrays so index 2 exists for the third hand.
        /// </summary>
        private static readonly FieldInfo fiGrabFakeHandholds =
            AccessTools.Field(typeof(ENT_Player), "grabAnywhereFakeHandholds");
        private static readonly FieldInfo fiGrabPositions =
            AccessTools.Field(typeof(ENT_Player), "grabAnywherePosition");
        private static readonly FieldInfo fiGrabHits =
            AccessTools.Field(typeof(ENT_Player), "grabAnywhereHit");
        /// <summary>
        /// The cosmetic's private lookup tables: spriteNames maps a base sprite to a local name,
        /// and swapDict maps that name to the replacement sprites that ResolveCosmeticSpriteForHand
        /// picks from.
        /// </summary>
        private static readonly FieldInfo fiCosmeticSwapDict =
            AccessTools.Field(typeof(Cosmetic_HandItem), "swapDict");
        private static readonly FieldInfo fiCosmeticSpriteNames =
            AccessTools.Field(typeof(Cosmetic_HandItem), "spriteNames");

        // --- Chimera rendering via second SpriteRenderer overlays ---
        // We keep the game's native third-hand armature completely untouched.
        // On top of it we overlay a clean, vertical, STRAIGHT (upright) capsule hand:
        //   - Left half = left hand's current grip sheet
        //   - Right half = right hand's current grip sheet
        //   - Natural upright orientation
        private SpriteRenderer chimeraLeftSr;
        /// <summary>
        /// Created as children of the third hand's sprite by EnsureChimeraRenderers and rebuilt
        /// when that sprite changes; the left one shows the left half, the right one the right
        /// half.
        /// </summary>
        private SpriteRenderer chimeraRightSr;
        /// <summary>
        /// The source fields remember which material each copy was made from, so
        /// UpdateThirdHandChimera only makes a new copy when the resolved material changes.
        /// </summary>
        private Material chimeraLeftSourceMat;
        private Material chimeraRightSourceMat;
        private Material chimeraLeftMat;
        private Material chimeraRightMat;
        /// <summary>
        /// Rest position and scale of the third hand sprite, captured on the first chimera update
        /// of a scene; every shake and lunge offset is added to these, and the rest branch restores
        /// them.
        /// </summary>
        private Vector3 thirdHandBaseSpriteLocalPos = Vector3.zero;
        private Vector3 thirdHandBaseSpriteLocalScale = Vector3.one;
        private bool thirdHandBaseTransformSaved = false;

        // --- Pure CPU Sprite half cutter cache ---
        private readonly Dictionary<Sprite, Sprite> leftHalfSpriteCache = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Per-source caches of the cut halves, so each source sprite is cut into new Sprite
        /// objects only once per side.
        /// </summary>
        private readonly Dictionary<Sprite, Sprite> rightHalfSpriteCache = new Dictionary<Sprite, Sprite>();

        // --- Persistent straight non-macro sprites captured from native game assets ---
        private Sprite lastThirdBaseSprite = null;
        /// <summary>
        /// Open and closed pose sprites found by name among loaded sprites; the chimera prefers
        /// them over whatever pose the third hand is showing.
        /// </summary>
        private Sprite straightOpenSprite = null;
        private Sprite straightGrabSprite = null;

        // --- Debug chimera ---
        private bool loggedChimeraDebug = false;

        // --- HOSTILE THIRD HAND: ROGUE DROP & CHOKING LOGIC ---
        private float rogueDropCountdown = 0f;
        /// <summary>
        /// Seconds left before the third hand throws away what it holds; the flag marks that the
        /// throw is pending.
        /// </summary>
        private float rogueDropWarnTimer = 0f;
        private bool rogueDropWarningActive = false;

        // --- HOSTILE THIRD HAND: BETRAYAL SLIP & CLIMB DESYNC TIMERS ---
        private float betrayalLockTimer = 0f;
        /// <summary>
        /// Seconds the third hand has been gripping with nothing in it; the slip can only start
        /// after one second of this.
        /// </summary>
        private float currentHangDuration = 0f;
        /// <summary>
        /// Chaos-scaled delay between the climb behaviour's own slip rolls.
        /// </summary>
        private float slipCheckCountdown = 0f;
        /// <summary>
        /// Set to 18 to 28 seconds after each slip and drained faster as chaos rises; no new slip
        /// is offered while it is above zero.
        /// </summary>
        private float slipCooldownCountdown = 0f;
        private bool slipWarningActive = false;
        private float slipWarnTimer = 0f;

        // --- HOSTILE THIRD HAND: BLATANT PERSONAL ITEM STEALING ---
        private float stealCountdown = 0f;
        private bool stealWarningActive = false;
        private float stealWarnTimer = 0f;
        /// <summary>
        /// Main hand chosen as the steal victim, 0 for left and 1 for right; -1 while no steal is
        /// pending.
        /// </summary>
        private int stealTargetHandIdx = -1;

        // --- HOSTILE THIRD HAND: BACKPACK GRAB FREEZE INTERACTION ---
        private float bagGrabCountdown = 0f;
        private bool bagGrabWarningActive = false;
        private float bagGrabWarnTimer = 0f;

        // --- HOSTILE THIRD HAND: ROGUE BLATANT ITEM USE (DAMAGE + MUTAGEN) ---
        private float rogueUseCountdown = 0f;
        private bool rogueUseWarningActive = false;
        private float rogueUseWarnTimer = 0f;
        /// <summary>
        /// Item the hand used on its own; StopUse is called on it a quarter second later.
        /// </summary>
        private HandItem rogueUseStopTarget = null;
        private float rogueUseStopTimer = 0f;

        // --- HOSTILE THIRD HAND: VIOLENT HAND SLAP (ARM DAMAGE) ---
        private float mischiefCountdown = 0f;
        /// <summary>
        /// Last mischief that actually started; the director rerolls once when it picks this again.
        /// </summary>
        private string lastMischiefType = "";
        private float handSlapCountdown = 0f;
        private bool handSlapWarningActive = false;
        private float handSlapWarnTimer = 0f;
        private int handSlapTargetIdx = -1;
        /// <summary>
        /// Lunge timers count down from 0.22 and 0.24 seconds in UpdateThirdHandChimera; the
        /// direction is -1 toward the left side and +1 toward the right.
        /// </summary>
        private float handSlapLungeTimer = 0f;
        private float handSlapLungeDir = 0f;

        // --- HOSTILE THIRD HAND: EYE POKE (TEMPORARY BLINDNESS) ---
        private bool eyePokeWarningActive = false;
        private float eyePokeWarnTimer = 0f;
        private int eyePokeTargetEye = -1; // 0=left, 1=right
        private float eyePokeLungeTimer = 0f;
        private float eyePokeLungeDir = 0f;
        /// <summary>
        /// Seconds of blindness left per eye; an eye counts as blinded while its timer is above
        /// 0.5.
        /// </summary>
        private float leftEyeBlindTimer = 0f;
        private float rightEyeBlindTimer = 0f;

        // --- Steadily smoothed black dust blind overlays (one per eye half) ---
        private Canvas eyeBlindCanvas;
        private UnityEngine.UI.Image leftEyeBlindImage;
        private UnityEngine.UI.Image rightEyeBlindImage;
        /// <summary>
        /// Smoothed overlay opacities that follow the timers, so blindness fades in and out instead
        /// of switching.
        /// </summary>
        private float leftEyeBlindAlpha = 0f;
        private float rightEyeBlindAlpha = 0f;

        // --- Violent choking state ---
        public bool IsChoking { get; private set; } = false;
        /// <summary>
        /// Seconds until the next choke damage tick.
        /// </summary>
        private float chokeDamageTimer = 0f;
        /// <summary>
        /// Points earned by clicking during a choke; it decays over time and the choke ends when it
        /// reaches ChokeEscapeThreshold.
        /// </summary>
        private float chokeStruggleProgress = 0f;
        /// <summary>
        /// With perfect alternation the first click scores 0.85 and later ones 1.25, so seven quick
        /// clicks reach 8.35; clicking one button at 0.85 each needs ten clicks, reaching 8.5.
        /// </summary>
        private const float ChokeEscapeThreshold = 8f;

        // --- Sentient choke visual shivering + pushback ---
        private float chokeVisualAmount = 0f;
        /// <summary>
        /// Set to 1 on every struggle click and decayed toward 0, briefly pulling the shaking hand
        /// down as recoil.
        /// </summary>
        private float chokePushbackImpulse = 0f;
        /// <summary>
        /// Frame of the last chimera update, used so a second call in the same frame advances no
        /// time.
        /// </summary>
        private int lastChimeraFrame = -1;

        // --- Native Canvas-based green Mutagen Vignette ---
        private Canvas mutagenVignetteCanvas;
        private UnityEngine.UI.Image mutagenVignetteImage;
        private float currentVignetteAlpha = 0f;
        /// <summary>
        /// Smoothed scale of the green vignette image; smaller values pull its dark edges further
        /// into the view.
        /// </summary>
        private float currentVignetteScale = 1.12f;
        /// <summary>
        /// Counts down a short full-strength green flash that plays when the hand unlocks.
        /// </summary>
        private float unlockFlashTimer = 0f;
        // ================================================================


        public bool IsBetrayalLocked => betrayalLockTimer > 0f;

        /// <summary>
        /// Runs before Start, so the keys, patches and scene hook are ready when the first scene
        /// load arrives.
        /// </summary>
        private void Awake()
        {
            // Set before anything else, so the patches applied below can already find this
            // instance.
            Instance = this;

            // Config.Bind returns the value saved in the plugin's config file when one exists,
            // otherwise the default given here.
            cfgGrabKey = Config.Bind("Controls", "ThirdHandGrabKey", KeyCode.Mouse2, "Third Hand Grab / Use key (default: Middle Mouse)");
            cfgDropKey = Config.Bind("Controls", "ThirdHandDropKey", KeyCode.Mouse4, "Third Hand Drop / Stash key (default: Mouse 5)");
            cfgTransferKey = Config.Bind("Controls", "ThirdHandTransferKey", KeyCode.Mouse3, "Third Hand Transfer to/from main hands key (default: Mouse 4)");

            harmony = new Harmony("com.daltavan.whiteknuckle.somethingcapsule");
            // Applies the patch methods declared in ThirdHandHarmonyPatches under this Harmony id.
            harmony.PatchAll(typeof(ThirdHandHarmonyPatches));
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Undoes Awake: drops the scene hook and removes every patch made under this plugin's
        /// Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            harmony?.UnpatchSelf();
        }

        private void Start()
        {
            // Each loader returns null when the embedded resource or the file beside the plugin is
            // missing, and the null-coalescing fallbacks then build simple textures in code.
            pillMesh = LoadObjMesh("Capsule.obj");
            pillWorldTexture = LoadCustomTexture("Capsule_texture.jpg", true) ?? CreatePillWorldTexture();
            pillHandTexture = LoadCustomTexture("Capsule_PillOnly.png", false) ?? CreatePillHandSpriteTexture();

            // Sounds are generated once here and reused by every behaviour.
            swallowSound = CreateSwallowSound();
            mutateSound = CreateMutateSound();
            chokeGrabSound = CreateChokeGrabSound();
            struggleHitSound = CreateStruggleHitSound();

            // The game console may not exist yet; this call is repeated on scene loads and from
            // Update until it succeeds.
            TryRegisterConsoleCommand();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A new scene may bring up the game console, so registration is retried here as well.
            TryRegisterConsoleCommand();

            // The scan for machines starts one second after any load instead of on the first
            // frame.
            nextPerkMachineScanTime = Time.time + 1.0f; // cooldown after load

            // A single-mode load or any scene whose name contains "Menu" counts as a new run and
            // resets all progress; additive loads keep the current state.
            if (mode == LoadSceneMode.Single ||
                scene.name.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Reset spawned machines list on a new level to allow each mutagen machine to get a
                // fresh pill per level. Machines an additive load brings have new ids anyway.
                spawnedPerkMachines.Clear();
                // Capsule progress and the unlock are cleared, so every new level starts the count
                // again from zero.
                PillsEaten = 0;
                ThirdHandUnlocked = false;
                IsChoking = false;
                rogueDropCountdown = 0f;
                rogueDropWarningActive = false;
                rogueDropWarnTimer = 0f;

                // Reset Betrayal Slip Timers
                betrayalLockTimer = 0f;
                slipCheckCountdown = 0f;
                slipCooldownCountdown = 0f;
                slipWarningActive = false;
                slipWarnTimer = 0f;
                currentHangDuration = 0f;

                // Reset Blatant Personal Item Stealing Timers
                stealCountdown = 0f;
                stealWarningActive = false;
                stealWarnTimer = 0f;
                stealTargetHandIdx = -1;

                // Reset Backpack Grab Freeze Timers
                bagGrabCountdown = 0f;
                bagGrabWarningActive = false;
                bagGrabWarnTimer = 0f;

                // Reset Rogue Use Item Timers
                rogueUseCountdown = 0f;
                rogueUseWarningActive = false;
                rogueUseWarnTimer = 0f;
                rogueUseStopTarget = null;
                rogueUseStopTimer = 0f;

                // Reset Violent Hand Slap Timers
                handSlapCountdown = 0f;
                handSlapWarningActive = false;
                handSlapWarnTimer = 0f;
                handSlapTargetIdx = -1;
                handSlapLungeTimer = 0f;
                handSlapLungeDir = 0f;

                // Reset Eye Poke Timers
                eyePokeWarningActive = false;
                eyePokeWarnTimer = 0f;
                eyePokeTargetEye = -1;
                eyePokeLungeTimer = 0f;
                eyePokeLungeDir = 0f;
                leftEyeBlindTimer = 0f;
                rightEyeBlindTimer = 0f;
                leftEyeBlindAlpha = 0f;
                rightEyeBlindAlpha = 0f;
                // The blindness overlay canvas survives loads, so it is hidden explicitly here
                // along with its timers.
                if (eyeBlindCanvas != null) eyeBlindCanvas.enabled = false;

                mischiefCountdown = 0f;
                lastMischiefType = "";
                chokeVisualAmount = 0f;
                chokeStruggleProgress = 0f;

                // Reset chimera transforms on scene change
                thirdHandBaseTransformSaved = false;
                // Nulling the source materials forces fresh material copies on the next chimera
                // update.
                chimeraLeftSourceMat = null;
                chimeraRightSourceMat = null;
                loggedChimeraDebug = false;

                // Reset scene vignette on scene load
                currentVignetteAlpha = 0f;
                unlockFlashTimer = 0f;
                // The vignette canvas also survives loads, so it is disabled directly instead of
                // waiting to fade out.
                if (mutagenVignetteCanvas != null) mutagenVignetteCanvas.enabled = false;
            }
        }

        // ==========================================
        // DYNAMIC KEY REBINDING & DISPLAY FORMATTING
        // ==========================================
        public void StartListeningForRebind(string target)
        {
            // Opens the rebind window for one action; key presses during the first 0.18 seconds
            // are ignored except Escape, and unscaled time keeps that window closing even if the
            // time scale is zero.
            ListeningTarget = target;
            rebindIgnoreUntil = Time.unscaledTime + 0.18f;
        }

        public void ResetBindsToDefault()
        {
            // Writes the defaults back into config, stops any pending rebind and saves the file.
            cfgGrabKey.Value = KeyCode.Mouse2;
            cfgDropKey.Value = KeyCode.Mouse4;
            cfgTransferKey.Value = KeyCode.Mouse3;
            ListeningTarget = null;
            Config.Save();
            Logger.LogInfo("[PillMod] Third Hand binds reset to defaults.");
        }

        public string FormatKeyNameEn(KeyCode k)
        {
            // Turns a key code into the label shown in the settings tab; mouse codes are shown one
            // higher because KeyCode.Mouse0 is the first button, so Mouse3 reads "MOUSE 4".
            switch (k)
            {
                case KeyCode.Mouse2: return "MIDDLE MOUSE";
                case KeyCode.Mouse3: return "MOUSE 4";
                case KeyCode.Mouse4: return "MOUSE 5";
                case KeyCode.Mouse5: return "MOUSE 6";
                case KeyCode.Mouse6: return "MOUSE 7";
                case KeyCode.LeftShift: return "L-SHIFT";
                case KeyCode.RightShift: return "R-SHIFT";
                case KeyCode.LeftControl: return "L-CTRL";
                case KeyCode.RightControl: return "R-CTRL";
                case KeyCode.LeftAlt: return "L-ALT";
                case KeyCode.RightAlt: return "R-ALT";
                // Any other key shows its enum name in capitals, so KeyCode.F reads "F" and
                // KeyCode.Alpha1 reads "ALPHA1".
                default: return k.ToString().ToUpperInvariant();
            }
        }

        // ==========================================
        // DYNAMIC NORMAL UPRIGHT CHIMERA RENDERING
        // ==========================================
        public void RecordThirdHandBaseSprite(Sprite s)
        {
            // Null sprites are ignored, so the last real sprite stays available as the chimera's
            // second fallback.
            if (s != null)
            {
                lastThirdBaseSprite = s;
            }
        }

        private void EnsureChimeraRenderers(ENT_Player.Hand hand2)
        {
            // Nothing can be attached without the third hand's sprite renderer.
            if (hand2 == null || hand2.handSprite == null) return;

            // The existing pair is reused only while it still hangs under the current hand sprite;
            // after the third hand is rebuilt a new pair is created under the new sprite.
            if (chimeraLeftSr != null && chimeraRightSr != null &&
                chimeraLeftSr.transform.parent == hand2.handSprite.transform)
            {
                return;
            }

            // The overlays copy the hand sprite's layer and sit at identity local transform, so
            // they follow every shake, lunge and scale applied to the hand sprite.
            Transform handParent = hand2.handSprite.transform;
            int layer = hand2.handSprite.gameObject.layer;

            GameObject leftObj = new GameObject("ThirdHand_ChimeraLeftHalf");
            leftObj.layer = layer;
            leftObj.transform.SetParent(handParent, false);
            leftObj.transform.localPosition = Vector3.zero;
            leftObj.transform.localRotation = Quaternion.identity;
            leftObj.transform.localScale = Vector3.one;
            chimeraLeftSr = leftObj.AddComponent<SpriteRenderer>();

            GameObject rightObj = new GameObject("ThirdHand_ChimeraRightHalf");
            rightObj.layer = layer;
            rightObj.transform.SetParent(handParent, false);
            rightObj.transform.localPosition = Vector3.zero;
            rightObj.transform.localRotation = Quaternion.identity;
            rightObj.transform.localScale = Vector3.one;
            chimeraRightSr = rightObj.AddComponent<SpriteRenderer>();
        }

        private void EnsureStraightHandSprites(ENT_Player.Hand refHand)
        {
            // Once both sprites are found they are kept; while either is missing the search runs
            // again on every call.
            if (straightOpenSprite != null && straightGrabSprite != null) return;

            // The reference hand's own pose list is searched first, matching the two sprites by
            // exact name.
            if (refHand != null && refHand.handPoses != null)
            {
                foreach (ENT_Player.Hand.HandPoses pose in refHand.handPoses)
                {
                    if (pose == null || pose.sprite == null) continue;
                    if (pose.sprite.name == "HND_B1A2") straightOpenSprite = pose.sprite;
                    else if (pose.sprite.name == "HND_B1A3") straightGrabSprite = pose.sprite;
                }
            }

            if (straightOpenSprite == null || straightGrabSprite == null)
            {
                // Resources.FindObjectsOfTypeAll also returns sprites that are loaded but not in
                // use, so it can find poses the reference hand lacks; the loop stops once both are
                // found.
                Sprite[] allSprites = Resources.FindObjectsOfTypeAll<Sprite>();
                foreach (Sprite s in allSprites)
                {
                    if (s == null) continue;
                    if (straightOpenSprite == null && s.name == "HND_B1A2") straightOpenSprite = s;
                    else if (straightGrabSprite == null && s.name == "HND_B1A3") straightGrabSprite = s;
                    if (straightOpenSprite != null && straightGrabSprite != null) break;
                }
            }
        }

        public void UpdateThirdHandChimera(ENT_Player player)
        {
            // Called from the patched LateUpdate each frame; it needs a third hand, so it returns
            // at once for a two-handed player.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;

            ENT_Player.Hand hand0 = player.hands[0];
            ENT_Player.Hand hand1 = player.hands[1];
            ENT_Player.Hand hand2 = player.hands[2];

            if (hand0 == null || hand1 == null || hand2 == null || hand2.handSprite == null) return;

            // While the third hand holds an item the shakes, lunges and overlays are all turned
            // off, so the item's own visuals show.
            bool isHoldingItem = (hand2.GetHandItem() != null);

            // The rest transform is taken only once per scene, before any offset is applied, so
            // later frames always offset from the true rest pose.
            if (!thirdHandBaseTransformSaved)
            {
                thirdHandBaseSpriteLocalPos = hand2.handSprite.transform.localPosition;
                thirdHandBaseSpriteLocalScale = hand2.handSprite.transform.localScale;
                thirdHandBaseTransformSaved = true;
            }

            // Both LateUpdate postfixes call this each frame, so time advances only on the first
            // call of a frame.
            float dt = lastChimeraFrame != Time.frameCount ? Time.deltaTime : 0f;
            lastChimeraFrame = Time.frameCount;

            // --- Pure native sentient struggle and pushback shivering transition ---
            float targetShiver = IsChoking ? Mathf.Clamp01(1f - (chokeStruggleProgress / ChokeEscapeThreshold) * 0.45f) : 0f;
            // Shake eases in at rate 10 during a choke and out at rate 8 afterwards, so the hand
            // settles over a fraction of a second.
            chokeVisualAmount = Mathf.Lerp(chokeVisualAmount, targetShiver, dt * (IsChoking ? 10f : 8f));
            chokePushbackImpulse = Mathf.Lerp(chokePushbackImpulse, 0f, dt * 14f);

            // Advance native hand lunge and slap animation timers
            if (handSlapLungeTimer > 0f) handSlapLungeTimer = Mathf.Max(0f, handSlapLungeTimer - dt);
            if (eyePokeLungeTimer > 0f) eyePokeLungeTimer = Mathf.Max(0f, eyePokeLungeTimer - dt);

            // Only one pose applies per frame: choke shake first, then the eye-poke lunge, then
            // the slap lunge, else the rest pose.
            if (chokeVisualAmount > 0.005f && !isHoldingItem)
            {
                // While the shake is still easing out after a choke, the jitter is much smaller.
                float shakeAmp = IsChoking ? 0.022f : 0.005f;
                Vector3 randomOffset = new Vector3(Random.Range(-shakeAmp, shakeAmp), Random.Range(-shakeAmp, shakeAmp), 0f);
                
                // Example: full choke with a fresh click gives 1 × 0.34 - 1 × 0.14 = 0.20 up and
                // scale 1.28; without the click the hand rises 0.34, so each click knocks it back
                // down briefly.
                float pushbackOffsetY = chokeVisualAmount * 0.34f - chokePushbackImpulse * 0.14f;
                float pushbackScale = 1f + (chokeVisualAmount * 0.28f);

                hand2.handSprite.transform.localPosition = thirdHandBaseSpriteLocalPos
                    + new Vector3(0f, pushbackOffsetY, -chokeVisualAmount * 0.08f)
                    + randomOffset;
                hand2.handSprite.transform.localScale = thirdHandBaseSpriteLocalScale * pushbackScale;
                hand2.handSprite.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-4f, 4f) * chokeVisualAmount);
            }
            else if (eyePokeLungeTimer > 0f && !isHoldingItem)
            {
                // The sine runs from 0 when the timer starts at 0.24, to 1 at 0.12, and back to 0
                // at the end, so the hand thrusts up and sideways toward the chosen eye and
                // returns.
                float t = Mathf.Sin((eyePokeLungeTimer / 0.24f) * Mathf.PI);
                hand2.handSprite.transform.localPosition = thirdHandBaseSpriteLocalPos + new Vector3(eyePokeLungeDir * t * 0.28f, t * 0.42f, -t * 0.1f);
                hand2.handSprite.transform.localScale = thirdHandBaseSpriteLocalScale * (1f + t * 0.38f);
                hand2.handSprite.transform.localRotation = Quaternion.Euler(0f, 0f, -eyePokeLungeDir * t * 16f);
            }
            else if (handSlapLungeTimer > 0f && !isHoldingItem)
            {
                // Same half-sine over 0.22 seconds, with a larger sideways reach and a sharper
                // tilt toward the slapped hand.
                float t = Mathf.Sin((handSlapLungeTimer / 0.22f) * Mathf.PI);
                hand2.handSprite.transform.localPosition = thirdHandBaseSpriteLocalPos + new Vector3(handSlapLungeDir * t * 0.42f, t * 0.08f, 0f);
                hand2.handSprite.transform.localScale = thirdHandBaseSpriteLocalScale * (1f + t * 0.12f);
                hand2.handSprite.transform.localRotation = Quaternion.Euler(0f, 0f, -handSlapLungeDir * t * 22f);
            }
            else
            {
                // No effect running, so the exact rest pose is restored and leftover offsets are
                // cleared.
                hand2.handSprite.transform.localPosition = thirdHandBaseSpriteLocalPos;
                hand2.handSprite.transform.localScale = thirdHandBaseSpriteLocalScale;
                hand2.handSprite.transform.localRotation = Quaternion.identity;
            }

            if (hand2.handForegroundSprite != null)
            {
                // The foreground sprite is kept upright as well.
                hand2.handForegroundSprite.transform.localRotation = Quaternion.identity;
            }

            EnsureChimeraRenderers(hand2);
            // If the overlays could not be created there is nothing to draw.
            if (chimeraLeftSr == null || chimeraRightSr == null) return;

            // Hidden overlays let the native sprite show when the hand holds an item or the native
            // sprite is itself hidden.
            if (isHoldingItem || !hand2.handSprite.enabled || !hand2.handSprite.gameObject.activeInHierarchy)
            {
                chimeraLeftSr.enabled = false;
                chimeraRightSr.enabled = false;
                return;
            }

            // The right hand's poses are used to find the straight sprites.
            EnsureStraightHandSprites(hand1);

            Sprite activeBase = null;
            // The closed pose is shown while choking, during slap or poke warnings and lunges,
            // while the hand grips or hangs, and while the grab key is held.
            bool isClosed = IsChoking || handSlapWarningActive || handSlapLungeTimer > 0f || eyePokeWarningActive || eyePokeLungeTimer > 0f || hand2.IsHolding() || hand2.IsHanging() || Input.GetKey(GrabKey);

            if (!isClosed)
            {
                // Prefers the straight pose sprite, then the last recorded base sprite, then
                // whatever the native sprite shows.
                activeBase = straightOpenSprite ?? lastThirdBaseSprite ?? hand2.handSprite.sprite;
            }
            else
            {
                activeBase = straightGrabSprite ?? lastThirdBaseSprite ?? hand2.handSprite.sprite;
            }

            // With no sprite at all the overlays are hidden rather than showing stale halves.
            if (activeBase == null)
            {
                chimeraLeftSr.enabled = false;
                chimeraRightSr.enabled = false;
                return;
            }

            // Each half is resolved through its own hand's cosmetics, so the left half wears the
            // left hand's cosmetic and the right half the right hand's.
            Sprite leftResolvedSprite = ResolveCosmeticSpriteForHand(hand0, activeBase, out Material leftMat);
            Sprite rightResolvedSprite = ResolveCosmeticSpriteForHand(hand1, activeBase, out Material rightMat);

            // Halves are cut from the resolved sprites and cached per source, so each sprite is
            // cut once.
            Sprite leftHalfSprite = GetHalfSprite(leftResolvedSprite, true);
            Sprite rightHalfSprite = GetHalfSprite(rightResolvedSprite, false);

            // If either half is missing both overlays are hidden, so a lone half is not drawn.
            if (leftHalfSprite == null || rightHalfSprite == null)
            {
                chimeraLeftSr.enabled = false;
                chimeraRightSr.enabled = false;
                return;
            }

            // The native third-hand sprites are kept but made fully transparent, so only the two
            // overlays are visible while they keep their colour.
            Color orig = hand2.handSprite.color;
            hand2.handSprite.color = new Color(orig.r, orig.g, orig.b, 0f);
            if (hand2.handForegroundSprite != null)
            {
                Color origFg = hand2.handForegroundSprite.color;
                hand2.handForegroundSprite.color = new Color(origFg.r, origFg.g, origFg.b, 0f);
            }

            // A private copy is made only when the resolved material changes, and the previous
            // copy is destroyed, so per-frame stamina values never touch a shared material.
            if (leftMat != null && leftMat != chimeraLeftSourceMat)
            {
                if (chimeraLeftMat != null) Destroy(chimeraLeftMat);
                chimeraLeftMat = new Material(leftMat);
                chimeraLeftSourceMat = leftMat;
            }
            if (rightMat != null && rightMat != chimeraRightSourceMat)
            {
                if (chimeraRightMat != null) Destroy(chimeraRightMat);
                chimeraRightMat = new Material(rightMat);
                chimeraRightSourceMat = rightMat;
            }

            // Both halves get the third hand's stamina state, not the values of the hands they
            // were cut from.
            ApplyIndependentStaminaToMaterial(chimeraLeftMat, hand2);
            ApplyIndependentStaminaToMaterial(chimeraRightMat, hand2);

            // Logs the chosen sprites and materials once per scene.
            if (!loggedChimeraDebug)
            {
                loggedChimeraDebug = true;
                Logger.LogInfo($"[PillMod] Upright Chimera active! base='{activeBase.name}' | LEFT='{leftResolvedSprite.name}' mat='{(leftMat != null ? leftMat.name : "null")}' | RIGHT='{rightResolvedSprite.name}' mat='{(rightMat != null ? rightMat.name : "null")}'");
            }

            // The overlays take the native sprite's tint at full opacity.
            Color finalColor = new Color(orig.r, orig.g, orig.b, 1f);

            chimeraLeftSr.enabled = true;
            chimeraLeftSr.sprite = leftHalfSprite;
            if (chimeraLeftMat != null) chimeraLeftSr.sharedMaterial = chimeraLeftMat;
            chimeraLeftSr.sortingLayerID = hand2.handSprite.sortingLayerID;
            chimeraLeftSr.sortingOrder = hand2.handSprite.sortingOrder;
            chimeraLeftSr.color = finalColor;

            chimeraRightSr.enabled = true;
            chimeraRightSr.sprite = rightHalfSprite;
            if (chimeraRightMat != null) chimeraRightSr.sharedMaterial = chimeraRightMat;
            chimeraRightSr.sortingLayerID = hand2.handSprite.sortingLayerID;
            // The right half sorts one above the left, so it draws on top where the two halves
            // meet.
            chimeraRightSr.sortingOrder = hand2.handSprite.sortingOrder + 1;
            chimeraRightSr.color = finalColor;
        }

        private void ApplyIndependentStaminaToMaterial(Material targetMat, ENT_Player.Hand hand2)
        {
            // Copies the third hand's stamina shader values onto one overlay material.
            if (targetMat == null || hand2 == null) return;

            Material baseHandMat = hand2.handSprite != null ? hand2.handSprite.sharedMaterial : null;
            // Reads the stamina fill from the third hand's material when it has the property,
            // otherwise derives it from grip: 70% grip left gives a fill of 0.3.
            float stamFill = (baseHandMat != null && baseHandMat.HasFloat("_StaminaAmount"))
                ? baseHandMat.GetFloat("_StaminaAmount")
                : Mathf.Clamp01(1f - hand2.GetGripStrengthPercent());

            if (targetMat.HasFloat("_StaminaAmount")) targetMat.SetFloat("_StaminaAmount", stamFill);
            // Each colour is set only if the target shader has it, falling back to red when the
            // third hand's material lacks it.
            if (targetMat.HasColor("_StaminaColor"))
            {
                Color sCol = (baseHandMat != null && baseHandMat.HasColor("_StaminaColor"))
                    ? baseHandMat.GetColor("_StaminaColor")
                    : Color.red;
                targetMat.SetColor("_StaminaColor", sCol);
            }
            if (targetMat.HasColor("_StaminaOutlineColor"))
            {
                Color outCol = (baseHandMat != null && baseHandMat.HasColor("_StaminaOutlineColor"))
                    ? baseHandMat.GetColor("_StaminaOutlineColor")
                    : Color.red;
                targetMat.SetColor("_StaminaOutlineColor", outCol);
            }
            // The outline mask colour is copied only when both materials have the property; it has
            // no fallback.
            if (targetMat.HasColor("_OutlineMaskColor") && baseHandMat != null && baseHandMat.HasColor("_OutlineMaskColor"))
            {
                targetMat.SetColor("_OutlineMaskColor", baseHandMat.GetColor("_OutlineMaskColor"));
            }
        }

        private Sprite ResolveCosmeticSpriteForHand(ENT_Player.Hand hand, Sprite baseSprite, out Material mat)
        {
            // The hand's own material is the default and is set even when the base sprite is null.
            mat = (hand.handSprite != null) ? hand.handSprite.sharedMaterial : null;
            if (baseSprite == null) return null;

            // The lookup name starts as the base sprite's name, and a cosmetic's spriteNames table
            // can replace it; the replaced name carries on to later cosmetics in the list.
            string targetName = baseSprite.name;

            if (hand.currentCosmetics != null)
            {
                foreach (Cosmetic_HandItem cosm in hand.currentCosmetics)
                {
                    if (cosm == null) continue;

                    // Both tables are private fields read through reflection; a missing field or
                    // an unexpected type makes the cast produce null, and that step is skipped.
                    var spriteNamesDict = fiCosmeticSpriteNames?.GetValue(cosm) as Dictionary<Sprite, string>;
                    if (spriteNamesDict != null && spriteNamesDict.TryGetValue(baseSprite, out string localName))
                    {
                        if (!string.IsNullOrEmpty(localName))
                        {
                            targetName = localName;
                        }
                    }

                    var dict = fiCosmeticSwapDict?.GetValue(cosm) as Dictionary<string, List<Cosmetic_HandItem.SwapSprite>>;
                    // The swap table is keyed by sprite name and holds candidate replacements.
                    if (dict != null && !string.IsNullOrEmpty(targetName) && dict.TryGetValue(targetName, out List<Cosmetic_HandItem.SwapSprite> swapSprites))
                    {
                        if (swapSprites != null && swapSprites.Count > 0)
                        {
                            Cosmetic_HandItem.SwapSprite bestSwap = null;
                            foreach (var sw in swapSprites)
                            {
                                if (sw == null || sw.replacementSprites == null || sw.replacementSprites.Count == 0) continue;
                                // A candidate for this exact hand id wins and ends the search;
                                // otherwise the first candidate with replacement sprites is kept.
                                if (sw.hand == hand.id)
                                {
                                    bestSwap = sw;
                                    break;
                                }
                                if (bestSwap == null)
                                {
                                    bestSwap = sw;
                                }
                            }

                            // The first replacement sprite is returned with the candidate's
                            // material when it has one; a null first sprite falls through to the
                            // next cosmetic.
                            if (bestSwap != null && bestSwap.replacementSprites[0] != null)
                            {
                                if (bestSwap.material != null)
                                {
                                    mat = bestSwap.material;
                                }
                                return bestSwap.replacementSprites[0];
                            }
                        }
                    }
                }
            }

            // No cosmetic swapped this pose, so the unmodified sprite is used.
            return baseSprite;
        }

        private Sprite GetHalfSprite(Sprite src, bool isLeftHalf)
        {
            // A sprite without a texture cannot be cut.
            if (src == null || src.texture == null) return null;

            Dictionary<Sprite, Sprite> dict = isLeftHalf ? leftHalfSpriteCache : rightHalfSpriteCache;
            // A cached half is reused unless it has since been destroyed, which Unity's null check
            // reports as null.
            if (dict.TryGetValue(src, out Sprite cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Rect rect = src.rect;
                Vector2 pivot = src.pivot;

                // The left side takes 52% rounded down and the right gets the rest: a 100-pixel
                // sprite splits into 52 and 48.
                float halfW = Mathf.Floor(rect.width * 0.52f);
                float otherHalfW = rect.width - halfW;
                // A sprite too small to split is returned whole.
                if (halfW < 1f || otherHalfW < 1f || rect.height < 1f) return src;

                Rect newRect;
                Vector2 newPivot;

                if (isLeftHalf)
                {
                    newRect = new Rect(rect.x, rect.y, halfW, rect.height);
                    // Sprite.pivot is in pixels but Sprite.Create wants a fraction of the new
                    // rect, so the pivot is re-expressed per half: pivot x 50 of 100 becomes 50/52
                    // ≈ 0.96 on the left and (50-52)/48 ≈ -0.04 on the right, keeping both halves
                    // aligned with the original sprite.
                    newPivot = new Vector2(pivot.x / halfW, pivot.y / rect.height);
                }
                else
                {
                    newRect = new Rect(rect.x + halfW, rect.y, otherHalfW, rect.height);
                    newPivot = new Vector2((pivot.x - halfW) / otherHalfW, pivot.y / rect.height);
                }

                // Reuses the source texture and pixels-per-unit, so the halves match the original
                // size on screen.
                Sprite half = Sprite.Create(src.texture, newRect, newPivot, src.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                half.name = src.name + (isLeftHalf ? "_LeftHalf" : "_RightHalf");
                // Cached under the source sprite, so the next request for the same sprite and side
                // returns this object.
                dict[src] = half;
                return half;
            }
            catch
            {
                // Any failure falls back to the whole sprite.
                return src;
            }
        }

        private void Update()
        {
            // ==========================================
            // DYNAMIC KEY LISTENING AT RUNTIME
            // ==========================================
            if (ListeningTarget != null)
            {
                // Escape cancels, even inside the ignore window, since the game closes its menu on
                // it too. Any other detected key is applied, and listening ends either way.
                if (Time.unscaledTime >= rebindIgnoreUntil || Input.GetKeyDown(KeyCode.Escape))
                {
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        ListeningTarget = null;
                    }
                    else
                    {
                        KeyCode detected = DetectAnyPressedKey();
                        if (detected != KeyCode.None)
                        {
                            // The detected key is saved to config and listening ends.
                            ApplyRebind(ListeningTarget, detected);
                            ListeningTarget = null;
                        }
                    }
                }
                // The patch input state is still refreshed while rebinding, and the early return
                // skips every gameplay step for that frame.
                ThirdHandHarmonyPatches.UpdateThirdHandInputState();
                return;
            }

            ThirdHandHarmonyPatches.UpdateThirdHandInputState();

            // These retries cover a console or asset database that was not ready earlier.
            if (!consoleRegistered) TryRegisterConsoleCommand();
            if (pillItemTemplate == null && CL_AssetManager.GetBaseAssetDatabase() != null) EnsurePillTemplates();

            // Scan nearby perk machines every 1.5 seconds to spawn a capsule near terminals
            if (Time.time >= nextPerkMachineScanTime)
            {
                nextPerkMachineScanTime = Time.time + 1.5f;
                ScanAndSpawnPillsNearPerkMachines();
            }

            // Count down the betrayal lock
            if (betrayalLockTimer > 0f)
            {
                // The lock that stops several mischiefs after a slip runs on scaled time, so it
                // pauses with the game.
                betrayalLockTimer = Mathf.Max(0f, betrayalLockTimer - Time.deltaTime);
            }

            // Both overlays update before the unlock check, since the green vignette reacts to
            // capsules eaten before the hand exists.
            UpdateMutagenVignette();
            UpdateEyeBlindOverlay();

            if (ThirdHandUnlocked)
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player != null)
                {
                    // A two-handed player after unlock means the graft has not happened yet, for
                    // example after a fresh player spawn, so it is attempted again every frame
                    // until the hands array grows.
                    if (player.hands != null && player.hands.Length == 2)
                    {
                        TryAddNativeThirdHand(player);
                    }
                    else if (player.hands != null && player.hands.Length > 2)
                    {
                        // The choke runs first, since it can end during this call and is checked
                        // before the other behaviours run.
                        UpdateSentientChokeBehavior(player);

                        // Do NOT run any other mischief while busy choking
                        if (!IsChoking)
                        {
                            // The director may start a warning this frame, and the behaviours
                            // after it then tick their own warnings and carry them out.
                            UpdateSentientMischiefDirector(player);
                            UpdateSentientEyePokeBehavior(player);
                            UpdateSentientHandSlapBehavior(player);
                            UpdateSentientRogueUseBehavior(player);
                            UpdateSentientRogueDropBehavior(player);
                            UpdateSentientClimbBetrayalBehavior(player);
                            UpdateSentientStealBehavior(player);
                            UpdateSentientBagGrabBehavior(player);
                            HandleThirdHandItemActions(player);
                        }
                    }
                }
            }
        }

        private void ApplyGentleHandTwitch(ENT_Player.Hand hand, float maxShake)
        {
            // Raises a hand's view-sway shake to at least maxShake without stacking: at shake 0.02
            // and a maximum of 0.045 it adds 0.025, and at or above the maximum it adds nothing.
            if (hand == null || hand.handModel == null) return;
            ViewSway sway = hand.handModel.GetComponent<ViewSway>();
            if (sway == null) return;
            float currentShake = sway.GetShake();
            if (currentShake < maxShake) hand.ShakeHand(maxShake - currentShake);
        }

        public void OnPerkMachineStarted(OS_Computer_Interface comp)
        {
            // Called when a terminal starts; a capsule is placed at once instead of waiting for
            // the next scan.
            TrySpawnPillNearPerkMachine(comp);
        }

        public void OnVendingMachineStarted(ENV_VendingMachine vm)
        {
            TrySpawnPillNearVendingMachine(vm);
        }

        public void OnRoachTraderStarted(ENV_RoachTrader trader)
        {
            TrySpawnPillNearRoachTrader(trader);
        }

        private void ScanAndSpawnPillsNearPerkMachines()
        {
            // Without a main camera no level is running, so the scan waits.
            if (Camera.main == null) return;

            // 1. Perk computer terminals
            var computers = UnityEngine.Object.FindObjectsByType<OS_Computer_Interface>(FindObjectsSortMode.None);
            if (computers != null)
            {
                for (int i = 0; i < computers.Length; i++)
                {
                    TrySpawnPillNearPerkMachine(computers[i]);
                }
            }

            // 2. Vending machines
            var vms = UnityEngine.Object.FindObjectsByType<ENV_VendingMachine>(FindObjectsSortMode.None);
            if (vms != null)
            {
                for (int i = 0; i < vms.Length; i++)
                {
                    TrySpawnPillNearVendingMachine(vms[i]);
                }
            }

            // 3. Mutagen Traders (ENV_RoachTrader)
            var traders = UnityEngine.Object.FindObjectsByType<ENV_RoachTrader>(FindObjectsSortMode.None);
            if (traders != null)
            {
                for (int i = 0; i < traders.Length; i++)
                {
                    TrySpawnPillNearRoachTrader(traders[i]);
                }
            }

            // 4. Ration vendors (Automated Rations)
            var rvs = UnityEngine.Object.FindObjectsByType<ENV_RationVendor>(FindObjectsSortMode.None);
            if (rvs != null)
            {
                for (int i = 0; i < rvs.Length; i++)
                {
                    TrySpawnPillNearRationVendor(rvs[i]);
                }
            }
        }

        private void TrySpawnPillNearVendingMachine(ENV_VendingMachine vm)
        {
            // Inactive objects and objects that already got a capsule are skipped.
            if (vm == null || !vm.gameObject.activeInHierarchy) return;
            int id = vm.GetInstanceID();
            if (spawnedPerkMachines.Contains(id)) return;

            // The id is recorded only after the templates exist, so a machine found before the
            // asset database loads is tried again on a later scan.
            if (!EnsurePillTemplates()) return;
            spawnedPerkMachines.Add(id);

            Vector3 targetPos;
            if (vm.spawnSpot != null)
            {
                // Aims beside and above the machine's own item spawn point, or in front of and
                // beside the machine when there is none.
                targetPos = vm.spawnSpot.position + vm.spawnSpot.right * 0.35f + Vector3.up * 0.45f;
            }
            else
            {
                targetPos = vm.transform.position + vm.transform.forward * 0.95f + vm.transform.right * 0.35f + Vector3.up * 0.65f;
            }

            Vector3 spawnPos = targetPos;
            // Casts down up to 4 m against every layer, ignoring triggers, and rests the capsule
            // 0.14 m above the hit; with no hit it spawns in the air at the target.
            if (Physics.Raycast(targetPos, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                spawnPos = hit.point + Vector3.up * 0.14f;
            }
            else
            {
                // The second attempt casts from just above the spawn spot itself.
                if (vm.spawnSpot != null && Physics.Raycast(vm.spawnSpot.position + Vector3.up * 0.45f, Vector3.down, out RaycastHit h, 4f, ~0, QueryTriggerInteraction.Ignore))
                {
                    spawnPos = h.point + Vector3.up * 0.14f;
                }
            }

            SpawnPillAt(spawnPos);
            Logger.LogInfo($"[PillMod] Капсула заспавнена рядом с торговым автоматом '{vm.name}' ({spawnPos})");
        }

        private void TrySpawnPillNearRoachTrader(ENV_RoachTrader trader)
        {
            // Uses the same id set as the terminals, so a trader also gets one capsule per level.
            if (trader == null || !trader.gameObject.activeInHierarchy) return;
            int id = trader.GetInstanceID();
            if (spawnedPerkMachines.Contains(id)) return;

            if (!EnsurePillTemplates()) return;
            spawnedPerkMachines.Add(id);

            Vector3 baseLocator = trader.transform.position;
            // Placement starts from the barter locator when there is one, otherwise from the
            // trader's own position.
            if (trader.barterer != null && trader.barterer.buyItemLocator != null)
            {
                baseLocator = trader.barterer.buyItemLocator.position;
            }

            Vector3 targetPos = baseLocator + trader.transform.forward * 0.85f + trader.transform.right * 0.65f + Vector3.up * 0.55f;

            // When the target falls inside the barter input zone grown by 0.25 m, it is pushed a
            // further 0.65 m to the side so the capsule does not start inside that zone.
            if (trader.barterer != null && trader.barterer.inputZone != null)
            {
                Bounds b = trader.barterer.inputZone.bounds;
                b.Expand(0.25f);
                if (b.Contains(targetPos))
                {
                    targetPos += trader.transform.right * 0.65f;
                }
            }

            Vector3 spawnPos = targetPos;
            if (Physics.Raycast(targetPos, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                spawnPos = hit.point + Vector3.up * 0.14f;
            }

            SpawnPillAt(spawnPos);
            Logger.LogInfo($"[PillMod] Капсула заспавнена рядом с торговцем '{trader.name}' ({spawnPos})");
        }

        private void TrySpawnPillNearRationVendor(ENV_RationVendor rv)
        {
            // Ration vendors are placed in front of and beside their own transform, then dropped
            // to the floor the same way.
            if (rv == null || !rv.gameObject.activeInHierarchy) return;
            int id = rv.GetInstanceID();
            if (spawnedPerkMachines.Contains(id)) return;

            if (!EnsurePillTemplates()) return;
            spawnedPerkMachines.Add(id);

            Vector3 targetPos = rv.transform.position + rv.transform.forward * 0.9f + rv.transform.right * 0.35f + Vector3.up * 0.6f;
            Vector3 spawnPos = targetPos;
            if (Physics.Raycast(targetPos, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                spawnPos = hit.point + Vector3.up * 0.14f;
            }

            SpawnPillAt(spawnPos);
            Logger.LogInfo($"[PillMod] Капсула заспавнена рядом с автоматом пайков '{rv.name}' ({spawnPos})");
        }

        private bool IsPerkMachine(OS_Computer_Interface comp)
        {
            // Decides whether a computer is a perk terminal: the perk page component, an app whose
            // id contains "perk", a lever, or desktop data whose id or disk name contains "perk"
            // each count.
            if (comp == null || !comp.gameObject.activeInHierarchy) return false;

            // Uses the live computer when there is one, otherwise the manager prefab.
            OS_Manager man = comp.GetComputer() ?? comp.managerPrefab;
            if (man != null)
            {
                // The true argument makes GetComponentInChildren also search inactive children, so
                // a hidden perk page still matches.
                if (man.GetComponentInChildren<App_PerkPage>(true) != null) return true;
                if (man.apps != null)
                {
                    for (int i = 0; i < man.apps.Count; i++)
                    {
                        OS_Manager.Application app = man.apps[i];
                        if (app != null)
                        {
                            // Match standard perk shrines
                            if (!string.IsNullOrEmpty(app.id) && app.id.IndexOf("perk", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                            if (app.app != null && app.app.GetComponentInChildren<App_PerkPage>(true) != null) return true;
                        }
                    }
                }
            }

            // Catch custom mutagen shrines (like GenericSwinger station with a lever and desktop data)
            if (comp.lever != null) return true;
            if (comp.desktopData != null)
            {
                if (!string.IsNullOrEmpty(comp.desktopData.id) && comp.desktopData.id.IndexOf("perk", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (!string.IsNullOrEmpty(comp.desktopData.diskName) && comp.desktopData.diskName.IndexOf("perk", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        private void TrySpawnPillNearPerkMachine(OS_Computer_Interface comp)
        {
            // Computers that are not perk terminals are not recorded, so they are tested again on
            // every scan.
            if (comp == null) return;

            int id = comp.GetInstanceID();
            if (spawnedPerkMachines.Contains(id)) return;

            if (!IsPerkMachine(comp)) return;

            if (!EnsurePillTemplates()) return;
            spawnedPerkMachines.Add(id);

            Vector3 targetPos = comp.transform.position;
            Vector3 spawnPos;

            // When the terminal has a player stand point, the capsule goes toward it, a little to
            // the right and above the higher of the two positions.
            if (comp.playerPosition != null)
            {
                Vector3 forward = (comp.playerPosition.position - targetPos);
                forward.y = 0f;
                // The direction is flattened to the ground; when the stand point is less than 0.1
                // m away horizontally the stand point's own facing is used instead.
                Vector3 dir = forward.sqrMagnitude > 0.01f ? forward.normalized : comp.playerPosition.forward;
                // Up crossed with the facing gives the horizontal right-hand direction.
                Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;

                spawnPos = targetPos + dir * 0.85f + right * 0.45f;
                spawnPos.y = Mathf.Max(targetPos.y, comp.playerPosition.position.y) + 0.65f;
            }
            else
            {
                spawnPos = targetPos + comp.transform.forward * 0.95f + comp.transform.right * 0.4f + Vector3.up * 0.65f;
            }

            Vector3 finalSpawnPos = spawnPos;
            // Lands on the floor below the spot, or else below the stand point, rising 0.14 m
            // above whichever surface is hit.
            if (Physics.Raycast(spawnPos, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
            {
                finalSpawnPos = hit.point + Vector3.up * 0.14f;
            }
            else
            {
                if (comp.playerPosition != null && Physics.Raycast(comp.playerPosition.position + Vector3.up * 0.65f, Vector3.down, out RaycastHit h, 4f, ~0, QueryTriggerInteraction.Ignore))
                {
                    finalSpawnPos = h.point + Vector3.up * 0.14f;
                }
            }

            SpawnPillAt(finalSpawnPos);
            Logger.LogInfo($"[PillMod] Мутагенная пилюля заспавнена рядом с автоматом перков '{comp.name}' ({finalSpawnPos})");
        }

        // Sentient Chaos Multiplier (1x to 10x peak)
        private float ComputeSentientChaosMultiplier(ENT_Player player)
        {
            // Grows with weak hands and lost health: each hand at or under 45% grip adds 3 and
            // missing health adds up to 10, so one weak hand at half health gives 1 + 3 + 5 = 9,
            // and the result is clamped to 1 through 10.
            if (player == null) return 1f;

            int weakHandsCount = 0;
            if (player.hands != null)
            {
                // The third hand is counted as well once it exists.
                for (int i = 0; i < player.hands.Length; i++)
                {
                    ENT_Player.Hand h = player.hands[i];
                    if (h != null && h.GetGripStrengthPercent() <= 0.45f)
                    {
                        weakHandsCount++;
                    }
                }
            }

            // The floor of 0.01 prevents a zero maximum health from dividing by zero.
            float maxHp = Mathf.Max(0.01f, player.maxHealth);
            float hpPercent = Mathf.Clamp01(player.health / maxHp);
            float lowHealthBonus = (1f - hpPercent) * 10f;

            float chaos = 1f + (weakHandsCount * 3f) + lowHealthBonus;
            return Mathf.Clamp(chaos, 1f, 10f);
        }

        // Frequency Slider: scales trigger rate up aggressively to a 90% cap
        private float ComputeScaledChance(float baseChance, float chaosMult)
        {
            // Maps chaos 1 through 10 onto the base chance through the 0.9 cap: base 0.45 at chaos
            // 5.5 gives t = 0.5 and a chance of 0.675.
            float t = Mathf.Clamp01((chaosMult - 1f) / 9f);
            return Mathf.Clamp(Mathf.Lerp(baseChance, 0.90f, t), 0f, 0.9f);
        }

        private bool IsAnyMischiefWarningActive()
        {
            // True while a choke runs or any mischief is between its warning and its action.
            return IsChoking
                || slipWarningActive
                || stealWarningActive
                || bagGrabWarningActive
                || rogueDropWarningActive
                || rogueUseWarningActive
                || handSlapWarningActive
                || eyePokeWarningActive;
        }

        private void UpdateSentientMischiefDirector(ENT_Player player)
        {
            // Picks and starts one random mischief about every 30 seconds, sooner as chaos rises.
            if (player == null || player.dead || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;
            if (player.hands == null || player.hands.Length <= 2) return;

            // While any warning runs or the inventory is open the countdown does not advance.
            if (IsAnyMischiefWarningActive() || Inventory.IsShowingInventory()) return;

            float chaosMult = ComputeSentientChaosMultiplier(player);

            // Standard 28-32s cooldown scaled down by chaosMult
            if (mischiefCountdown <= 0f)
            {
                mischiefCountdown = Random.Range(28f, 32f);
                return;
            }

            // At chaos 10 the countdown drains ten times faster, so 30 seconds pass in about 3.
            mischiefCountdown -= Time.deltaTime * chaosMult;
            if (mischiefCountdown > 0f) return;

            float baseChance = 0.45f;
            float chance = ComputeScaledChance(baseChance, chaosMult);

            // A failed roll waits only 10 to 14 seconds before the next roll.
            if (Random.value >= chance)
            {
                mischiefCountdown = Random.Range(10f, 14f);
                return;
            }

            List<string> choices = new List<string>(7);

            ENT_Player.Hand hand0 = player.hands[0];
            ENT_Player.Hand hand1 = player.hands[1];
            ENT_Player.Hand rogueHand = player.hands[2];

            // Item-hand checks need the inventory to already hold a third item hand.
            bool hasInventoryManager = (Inventory.instance != null) && (Inventory.instance.itemHands != null) && (Inventory.instance.itemHands.Length > 2);
            bool rogueItemHeld = hasInventoryManager && (Inventory.instance.itemHands[2] != null) && (Inventory.instance.itemHands[2].currentItem != null);
            bool anyMainHandItemHeld = hasInventoryManager && (
                (Inventory.instance.itemHands[0] != null && Inventory.instance.itemHands[0].currentItem != null) ||
                (Inventory.instance.itemHands[1] != null && Inventory.instance.itemHands[1].currentItem != null)
            );

            // emptyHanded means the third hand grips or hangs with no item in it. Climb slip
            // needs that state, while slap, steal, bag grab and eye poke all need the hand out of
            // a grip, item or not.
            bool gripping = rogueHand != null && (rogueHand.IsHolding() || rogueHand.IsHanging());
            // For example the hand hanging from a wall with nothing in it makes the slip eligible,
            // while the same hand holding a torch while gripping blocks steal and bag grab.
            bool emptyHanded = gripping && (rogueHand.GetHandItem() == null);

            // 1. Choke
            choices.Add("choke");

            // 2. Hand Slap (requires main hands to have grip strength and not forced by BetrayalLock)
            bool mainHandsActive = (hand0 != null && hand0.GetGripStrengthPercent() > 0.05f) || (hand1 != null && hand1.GetGripStrengthPercent() > 0.05f);
            if (!gripping && !IsBetrayalLocked && mainHandsActive) choices.Add("hand_slap");

            // 3. Rogue Drop
            if (rogueItemHeld) choices.Add("rogue_drop");

            // 4. Rogue Use
            if (CanRogueUseThirdHandItem(player, out _)) choices.Add("rogue_use");

            // 5. Steal
            if (!rogueItemHeld && !emptyHanded && !IsBetrayalLocked && anyMainHandItemHeld) choices.Add("steal");

            // 6. Bag Grab
            if (!rogueItemHeld && !emptyHanded && !IsBetrayalLocked && GetBackpackItemsForGrab().Count > 0) choices.Add("bag_grab");

            // 7. Climb Slip
            if (emptyHanded && currentHangDuration >= 1f && slipCooldownCountdown <= 0f) choices.Add("climb_slip");

            // 8. Eye Poke
            if (!gripping && !IsBetrayalLocked)
            {
                // The poke is offered while either eye has half a second of blindness or less.
                if ((leftEyeBlindTimer <= 0.5f) || (rightEyeBlindTimer <= 0.5f)) choices.Add("eye_poke");
            }

            // Kept for safety; a fresh full cooldown is armed.
            if (choices.Count == 0)
            {
                mischiefCountdown = Random.Range(28f, 32f);
                return;
            }

            // A repeat of the last mischief is rerolled once, so a repeat is less likely but still
            // possible.
            string chosen = choices[Random.Range(0, choices.Count)];
            if (choices.Count > 1 && chosen == lastMischiefType)
            {
                chosen = choices[Random.Range(0, choices.Count)];
            }

            // Each trigger method returns false when its own preconditions fail, and only a
            // started mischief is remembered as the last one.
            bool triggered = false;
            switch (chosen)
            {
                case "choke":
                    StartChokeAttack(player);
                    triggered = IsChoking;
                    break;
                case "hand_slap":
                    triggered = TriggerHandSlapWarning(player);
                    break;
                case "rogue_drop":
                    triggered = TriggerRogueItemDropWarning(player);
                    break;
                case "rogue_use":
                    triggered = TriggerRogueItemUseWarning(player);
                    break;
                case "steal":
                    triggered = TriggerStealWarning(player);
                    break;
                case "bag_grab":
                    triggered = TriggerBagGrabWarning(player);
                    break;
                case "climb_slip":
                    triggered = TriggerBetrayalSlipWarning(player);
                    break;
                case "eye_poke":
                    triggered = TriggerEyePokeWarning(player);
                    break;
            }

            if (triggered)
            {
                lastMischiefType = chosen;
            }

            // The full 28 to 32 second cooldown restarts whether or not the chosen mischief
            // started.
            mischiefCountdown = Random.Range(28f, 32f);
        }

        private void UpdateSentientClimbBetrayalBehavior(ENT_Player player)
        {
            // Runs the slip independently of the director: it counts down the warning and rolls
            // its own slip chance while the third hand hangs empty-handed.
            if (player == null || player.dead || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;
            if (player.hands == null || player.hands.Length <= 2) return;

            float chaosMult = ComputeSentientChaosMultiplier(player);

            if (slipCooldownCountdown > 0f)
            {
                // The post-slip cooldown drains faster at higher chaos.
                slipCooldownCountdown = Mathf.Max(0f, slipCooldownCountdown - (Time.deltaTime * chaosMult));
            }

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            bool gripping = rogueHand.IsHolding() || rogueHand.IsHanging();
            bool emptyHanded = gripping && (rogueHand.GetHandItem() == null);

            // Letting go or holding an item resets the hang time and cancels a pending slip.
            if (!emptyHanded)
            {
                currentHangDuration = 0f;
                slipWarningActive = false;
                slipWarnTimer = 0f;
                return;
            }

            // Hang time counts plain seconds, not chaos-scaled ones.
            currentHangDuration += Time.deltaTime;

            // During the warning the hand twitches, and when it ends the grip is released.
            if (slipWarningActive)
            {
                ApplyGentleHandTwitch(rogueHand, 0.055f);
                slipWarnTimer -= Time.deltaTime;

                if (slipWarnTimer <= 0f)
                {
                    slipWarningActive = false;
                    ExecuteBetrayalSlip(player);
                }
                return;
            }

            // The check countdown drains at chaos speed.
            if (slipCheckCountdown > 0f)
            {
                slipCheckCountdown -= Time.deltaTime * chaosMult;
            }

            // After one second of hanging and with both countdowns done, the slip is rolled.
            if (currentHangDuration >= 1.0f && slipCooldownCountdown <= 0f && slipCheckCountdown <= 0f)
            {
                if (IsAnyMischiefWarningActive()) return;

                float baseChance = 0.45f;
                float chance = ComputeScaledChance(baseChance, chaosMult);
                // The next roll comes after max(2.5, 0.55 × chaos) chaos-scaled seconds: 2.5 real
                // seconds at chaos 1, and 5.5 / 10 = 0.55 real seconds at chaos 10.
                slipCheckCountdown = Mathf.Max(2.5f, 0.55f * chaosMult);

                if (Random.value < chance)
                {
                    if (TriggerBetrayalSlipWarning(player))
                    {
                        // A slip started here also restarts the director's cooldown and counts as
                        // the last mischief, so the director does not follow it at once.
                        lastMischiefType = "climb_slip";
                        // Reset director cooldown to ~30s base
                        mischiefCountdown = Random.Range(28f, 32f);
                    }
                }
            }
        }

        private void UpdateSentientStealBehavior(ENT_Player player)
        {
            // Carries out a pending steal; the director starts it through TriggerStealWarning.
            if (player == null || player.dead) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (player.hands == null || player.hands.Length <= 2) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            Inventory.ItemHand item0 = Inventory.instance.itemHands[0];
            Inventory.ItemHand item1 = Inventory.instance.itemHands[1];
            Inventory.ItemHand item2 = Inventory.instance.itemHands[2];

            bool rogueItemHeld = (item2 != null && item2.currentItem != null);
            bool gripping = (rogueHand.IsHolding() || rogueHand.IsHanging());

            bool anyMainHandItemHeld = (item0 != null && item0.currentItem != null) || (item1 != null && item1.currentItem != null);

            // With an item already in the third hand, or nothing in either main hand, any pending
            // steal is dropped.
            if (rogueItemHeld || (!anyMainHandItemHeld))
            {
                stealWarningActive = false;
                stealWarnTimer = 0f;
                stealTargetHandIdx = -1;
                stealCountdown = Random.Range(26f, 34f);
                return;
            }

            // Gripping, a pending slip, the post-slip lock or a pending bag grab cancels the
            // warning without stealing.
            if (gripping || slipWarningActive || IsBetrayalLocked || bagGrabWarningActive)
            {
                if (stealWarningActive)
                {
                    stealWarningActive = false;
                    stealWarnTimer = 0f;
                    stealTargetHandIdx = -1;
                }
                return;
            }

            if (stealWarningActive)
            {
                // Cancel warning safely if the victim hand's target item was already emptied by an earlier steal
                if (!(stealTargetHandIdx >= 0 && stealTargetHandIdx <= 1 && Inventory.instance.itemHands[stealTargetHandIdx] != null && Inventory.instance.itemHands[stealTargetHandIdx].currentItem != null))
                {
                    stealWarningActive = false;
                    stealWarnTimer = 0f;
                    stealTargetHandIdx = -1;
                    return;
                }

                // Both the third hand and the victim hand twitch while the warning runs.
                ApplyGentleHandTwitch(rogueHand, 0.045f);

                if (player.hands[stealTargetHandIdx] != null)
                {
                    ApplyGentleHandTwitch(player.hands[stealTargetHandIdx], 0.030f);
                }

                stealWarnTimer -= Time.deltaTime;

                if (stealWarnTimer <= 0f)
                {
                    // The victim index is copied before the state is cleared, since the clear
                    // resets it to -1.
                    int victimIdx = stealTargetHandIdx;
                    stealWarningActive = false;
                    stealTargetHandIdx = -1;
                    ExecuteStealFromHand(player, victimIdx);
                }
            }
        }

        public bool TriggerStealWarning(ENT_Player player)
        {
            // Starts a half-second steal warning, or returns false when a choke, steal, bag grab,
            // slip or post-slip lock blocks it.
            if (player == null || IsChoking || stealWarningActive || bagGrabWarningActive || slipWarningActive || IsBetrayalLocked) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return false;

            ENT_Player.Hand rogueHand = player.hands[2];
            // The third hand must be free, neither gripping nor hanging.
            if (rogueHand == null || rogueHand.IsHolding() || rogueHand.IsHanging()) return false;

            // Block if rogue hand already has an item
            if (Inventory.instance.itemHands[2] != null && Inventory.instance.itemHands[2].currentItem != null) return false;

            bool item0Held = (Inventory.instance.itemHands[0] != null && Inventory.instance.itemHands[0].currentItem != null);
            bool item1Held = (Inventory.instance.itemHands[1] != null && Inventory.instance.itemHands[1].currentItem != null);

            if (!item0Held && !item1Held) return false;

            // Pick a victim hand randomly if both are held
            if (item0Held && item1Held)
            {
                // Either main hand holding an item can be the victim, chosen at random when both
                // hold one.
                stealTargetHandIdx = (Random.value < 0.5f) ? 0 : 1;
            }
            else
            {
                stealTargetHandIdx = item0Held ? 0 : 1;
            }

            stealWarningActive = true;
            stealWarnTimer = 0.5f;

            PlayAudioClip2D(chokeGrabSound, 0.5f);
            Logger.LogInfo($"[PillMod] 3-я рука тянется вырвать предмет из {(stealTargetHandIdx == 0 ? "левой" : "правой")} руки!");
            return true;
        }

        private void ExecuteStealFromHand(ENT_Player player, int victimIdx)
        {
            // Every condition is checked again, because the state can change during the warning.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;
            if (victimIdx < 0 || victimIdx > 1) return;

            Inventory.ItemHand victimItem = Inventory.instance.itemHands[victimIdx];
            Inventory.ItemHand rogueItem = Inventory.instance.itemHands[2];
            ENT_Player.Hand rogueHand = player.hands[2];

            if (victimItem == null || victimItem.currentItem == null) return;
            if (rogueItem == null || rogueItem.currentItem != null) return;
            if (rogueHand == null || rogueHand.IsHolding() || rogueHand.IsHanging()) return;

            Item stolenItem = victimItem.currentItem;

            // The item is taken from its hand first and then placed in third item hand slot 2.
            Inventory.instance.ClearItemFromHand(stolenItem);
            Inventory.instance.AddItemToHand(stolenItem, 2);

            ApplyGentleHandTwitch(rogueHand, 0.075f);
            if (player.hands[victimIdx] != null)
            {
                ApplyGentleHandTwitch(player.hands[victimIdx], 0.055f);
            }

            // A steal resets only its own countdown here; the director's cooldown was already
            // restarted when it picked this mischief.
            PlayAudioClip2D(struggleHitSound, 0.8f);
            stealCountdown = Random.Range(26f, 36f);
            Logger.LogInfo($"[PillMod] 3-я рука нагло отняла предмет '{stolenItem.itemName}' из {(victimIdx == 0 ? "левой" : "правой")} руки!");
        }

        private List<Item> GetBackpackItemsForGrab()
        {
            // Returns stowed inventory items that are not destroyed and are not in any item hand;
            // an empty list when there is no inventory.
            List<Item> result = new List<Item>();
            if (Inventory.instance == null) return result;

            List<Item> allItems = Inventory.instance.GetItems(true, false, true);
            if (allItems == null) return result;

            for (int i = 0; i < allItems.Count; i++)
            {
                Item it = allItems[i];
                if (it == null || it.hasBeenDestroyed) continue;

                bool inHand = false;
                if (Inventory.instance.itemHands != null)
                {
                    // Each item is compared with every hand's current item by reference.
                    for (int h = 0; h < Inventory.instance.itemHands.Length; h++)
                    {
                        if (Inventory.instance.itemHands[h] != null && Inventory.instance.itemHands[h].currentItem == it)
                        {
                            inHand = true;
                            break;
                        }
                    }
                }

                if (!inHand)
                {
                    result.Add(it);
                }
            }
            return result;
        }

        private void UpdateSentientBagGrabBehavior(ENT_Player player)
        {
            // Carries out a pending bag grab; the director starts it through
            // TriggerBagGrabWarning.
            if (player == null || player.dead) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (player.hands == null || player.hands.Length <= 2) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            Inventory.ItemHand rogueItem = Inventory.instance.itemHands[2];
            bool rogueItemHeld = (rogueItem != null && rogueItem.currentItem != null);
            bool gripping = (rogueHand.IsHolding() || rogueHand.IsHanging());

            List<Item> backpackItems = GetBackpackItemsForGrab();

            // With an item already in the third hand, or nothing stowed, any pending grab is
            // dropped.
            if (rogueItemHeld || backpackItems.Count == 0)
            {
                bagGrabWarningActive = false;
                bagGrabWarnTimer = 0f;
                bagGrabCountdown = Random.Range(28f, 36f);
                return;
            }

            // Gripping, a slip, the lock, a pending steal or an open inventory cancels the grab
            // warning.
            if (gripping || slipWarningActive || IsBetrayalLocked || stealWarningActive || Inventory.IsShowingInventory())
            {
                if (bagGrabWarningActive)
                {
                    bagGrabWarningActive = false;
                    bagGrabWarnTimer = 0f;
                }
                return;
            }

            if (bagGrabWarningActive)
            {
                ApplyGentleHandTwitch(rogueHand, 0.045f);
                bagGrabWarnTimer -= Time.deltaTime;

                if (bagGrabWarnTimer <= 0f)
                {
                    bagGrabWarningActive = false;
                    ExecuteBagGrab(player);
                }
            }
        }

        public bool TriggerBagGrabWarning(ENT_Player player)
        {
            // Starts a 0.55-second bag-grab warning when the third hand is free, empty and
            // something is stowed.
            if (player == null || IsChoking || bagGrabWarningActive || stealWarningActive || slipWarningActive || IsBetrayalLocked) return false;
            if (Inventory.IsShowingInventory()) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return false;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null || rogueHand.IsHolding() || rogueHand.IsHanging()) return false;

            if (Inventory.instance.itemHands[2] != null && Inventory.instance.itemHands[2].currentItem != null) return false;

            List<Item> backpackItems = GetBackpackItemsForGrab();
            if (backpackItems.Count == 0) return false;

            bagGrabWarningActive = true;
            bagGrabWarnTimer = 0.55f;

            PlayAudioClip2D(chokeGrabSound, 0.45f);
            Logger.LogInfo("[PillMod] 3-я рука сама полезла в рюкзак за случайным предметом!");
            return true;
        }

        private void ExecuteBagGrab(ENT_Player player)
        {
            // Rechecks the conditions, then moves one random stowed item into the third hand.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;
            if (Inventory.IsShowingInventory()) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            Inventory.ItemHand rogueItem = Inventory.instance.itemHands[2];

            if (rogueHand == null || rogueItem == null || rogueItem.currentItem != null) return;
            if (rogueHand.IsHolding() || rogueHand.IsHanging()) return;

            List<Item> backpackItems = GetBackpackItemsForGrab();
            if (backpackItems.Count == 0) return;

            Item grabbedItem = backpackItems[Random.Range(0, backpackItems.Count)];
            if (grabbedItem == null) return;

            // Remove from pouch inventory containers first
            List<Inventory.Pouch> allPouches = Inventory.instance.GetAllPouches();
            // The item is removed from every pouch that lists it before it is put in the hand.
            if (allPouches != null)
            {
                for (int p = 0; p < allPouches.Count; p++)
                {
                    Inventory.Pouch pouch = allPouches[p];
                    if (pouch != null && pouch.pouchItems != null && pouch.pouchItems.Contains(grabbedItem))
                    {
                        pouch.RemoveItemFromPouch(grabbedItem);
                    }
                }
            }

            Inventory.instance.AddItemToHand(grabbedItem, 2);
            // The pouches are refreshed after the move.
            Inventory.instance.UpdatePouches(true);

            ApplyGentleHandTwitch(rogueHand, 0.070f);
            PlayAudioClip2D(struggleHitSound, 0.65f);

            bagGrabCountdown = Random.Range(28f, 38f);
            Logger.LogInfo($"[PillMod] 3-я рука сама вытащила из рюкзака предмет '{grabbedItem.itemName}'!");
        }

        public bool TriggerBetrayalSlipWarning(ENT_Player player)
        {
            // Starts a 0.45-second slip warning; it is possible only while the third hand grips or
            // hangs.
            if (player == null || IsChoking || slipWarningActive) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null || (!rogueHand.IsHolding() && !rogueHand.IsHanging())) return false;

            slipWarningActive = true;
            slipWarnTimer = 0.45f;

            PlayAudioClip2D(chokeGrabSound, 0.55f);
            Logger.LogInfo("[PillMod] 3-я рука судорожно дёргается — сейчас сама отпустит зацеп!");
            return true;
        }

        private void ExecuteBetrayalSlip(ENT_Player player)
        {
            // Releases the third hand's grip and blocks it from acting for 1.35 seconds.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            // Native secure release logic: forces model return to resting anchor and unparents safely
            player.StopInteraction(2, "", true); 
            // The hand wait and the betrayal lock share the same 1.35 seconds, so mischiefs that
            // need a free hand also wait.
            rogueHand.SetHandWait(1.35f); 

            betrayalLockTimer = 1.35f;
            // Opens an 18 to 28 second chaos-scaled cooldown before the next slip, and restarts
            // the hang timer.
            slipCooldownCountdown = Random.Range(18f, 28f); 
            currentHangDuration = 0f;

            PlayAudioClip2D(struggleHitSound, 0.85f);
            Logger.LogInfo("[PillMod] 3-я рука предательски расцепилась со стены!");
        }

        private bool ForceDropThirdHandItem(ENT_Player player, bool tossForward)
        {
            // Returns false when there is no third item hand or it holds nothing.
            if (player == null || Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return false;

            Inventory.ItemHand rogueItemHand = Inventory.instance.itemHands[2];
            if (rogueItemHand == null || rogueItemHand.currentItem == null) return false;

            Item itemToDrop = rogueItemHand.currentItem;
            Transform camT = player.cam != null ? player.cam.transform : player.transform;

            // The drop point is 0.75 m ahead of and 0.15 m below the camera, or the player's
            // transform when there is no camera.
            Vector3 dropPos = camT.position + camT.forward * 0.75f - camT.up * 0.15f;

            // If the inventory's drop call reports failure while the item is still in hand, it is
            // placed in the world directly.
            if (!Inventory.instance.DropItemFromHand(dropPos, 2, false, true, false))
            {
                if (rogueItemHand.currentItem != null)
                {
                    Inventory.instance.DropItemIntoWorld(itemToDrop, dropPos, true);
                }
            }

            // When tossing, the item's world object gets an impulse of 4.5 along forward, a random
            // sideways part and a little lift.
            if (tossForward && itemToDrop != null)
            {
                Item_Object worldObj = itemToDrop.GetDropObject(false);
                if (worldObj != null)
                {
                    Rigidbody rb = worldObj.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        Vector3 tossDir = camT.forward * 0.8f + camT.right * Random.Range(-0.5f, 0.5f) + Vector3.up * 0.35f;
                        rb.AddForce(tossDir.normalized * 4.5f, ForceMode.Impulse);
                    }
                }
            }
            return true;
        }

        // ==========================================
        // SENTIENT EYE POKE & TEMPORARY BLINDNESS
        // ==========================================
        private void UpdateSentientEyePokeBehavior(ENT_Player player)
        {
            // Counts down a pending eye poke; the director starts it through
            // TriggerEyePokeWarning.
            if (player == null || player.dead) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (player.hands == null || player.hands.Length <= 2) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            bool gripping = rogueHand.IsHolding() || rogueHand.IsHanging();
            // Gripping, the lock, any other pending warning or an open inventory cancels the poke.
            if (gripping || slipWarningActive || IsBetrayalLocked || stealWarningActive || bagGrabWarningActive || rogueDropWarningActive || rogueUseWarningActive || handSlapWarningActive || Inventory.IsShowingInventory())
            {
                if (eyePokeWarningActive)
                {
                    eyePokeWarningActive = false;
                    eyePokeWarnTimer = 0f;
                    eyePokeTargetEye = -1;
                }
                return;
            }

            if (eyePokeWarningActive)
            {
                ApplyGentleHandTwitch(rogueHand, 0.045f);
                eyePokeWarnTimer -= Time.deltaTime;

                if (eyePokeWarnTimer <= 0f)
                {
                    // The target eye is copied before the state is cleared.
                    int victimEye = eyePokeTargetEye;
                    eyePokeWarningActive = false;
                    eyePokeTargetEye = -1;
                    ExecuteEyePoke(player, victimEye);
                }
            }
        }

        public bool TriggerEyePokeWarning(ENT_Player player)
        {
            // Starts a 0.38-second poke warning aimed at an eye that is not already blinded.
            if (player == null || IsChoking || eyePokeWarningActive) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;

            bool leftBlinded = (leftEyeBlindTimer > 0.5f);
            bool rightBlinded = (rightEyeBlindTimer > 0.5f);

            // With both eyes blinded there is nothing left to poke.
            if (leftBlinded && rightBlinded) return false;

            if (!leftBlinded && !rightBlinded)
            {
                eyePokeTargetEye = (Random.value < 0.5f) ? 0 : 1;
            }
            else
            {
                // When one eye is already blinded the other is chosen.
                if (!leftBlinded) eyePokeTargetEye = 0;
                else if (!rightBlinded) eyePokeTargetEye = 1;
            }

            eyePokeWarningActive = true;
            eyePokeWarnTimer = 0.38f;

            PlayAudioClip2D(chokeGrabSound, 0.45f);
            Logger.LogInfo($"[PillMod] 3-я рука замахнулась ударить в {(eyePokeTargetEye == 0 ? "левый" : "правый")} глаз!");
            return true;
        }

        private void ExecuteEyePoke(ENT_Player player, int targetEye)
        {
            // Blinds one eye for a chaos-scaled time and starts the lunge.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;
            if (targetEye < 0 || targetEye > 1) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            // Scale blind duration directly by sentient chaos multiplier from 4 sec to 14 sec
            float chaosMult = ComputeSentientChaosMultiplier(player);
            float t = Mathf.Clamp01((chaosMult - 1f) / 9f);
            // Duration scales from 4 to 14 seconds: chaos 5.5 gives t = 0.5 and 9 seconds.
            float blindDuration = Mathf.Lerp(4f, 14f, t);

            if (targetEye == 0)
            {
                // Max keeps a longer blindness that is still running.
                leftEyeBlindTimer = Mathf.Max(leftEyeBlindTimer, blindDuration);
            }
            else
            {
                rightEyeBlindTimer = Mathf.Max(rightEyeBlindTimer, blindDuration);
            }

            eyePokeLungeDir = (targetEye == 0) ? -1f : 1f;
            eyePokeLungeTimer = 0.24f;

            ApplyGentleHandTwitch(rogueHand, 0.080f);
            PlayAudioClip2D(struggleHitSound, 0.95f);

            // The hurt vignette is shown, and any exception from it is caught so it cannot stop
            // the poke.
            if (CL_UIManager.instance != null)
            {
                try
                {
                    CL_UIManager.instance.SetVignette("hurt", 0.38f);
                }
                catch { }
            }

            Logger.LogInfo($"[PillMod] 3-я рука ударила игрока в {(targetEye == 0 ? "левый" : "правый")} глаз! Ослепление на {blindDuration:F1} сек (множитель {chaosMult:F1}x).");
        }

        private void EnsureEyeBlindOverlay()
        {
            // Builds the blindness canvas once; DontDestroyOnLoad keeps it across scenes, and it
            // starts disabled.
            if (eyeBlindCanvas != null && leftEyeBlindImage != null && rightEyeBlindImage != null) return;

            GameObject canvasObj = new GameObject("SomethingCapsule_EyeBlindCanvas");
            DontDestroyOnLoad(canvasObj);

            eyeBlindCanvas = canvasObj.AddComponent<Canvas>();
            eyeBlindCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            eyeBlindCanvas.sortingOrder = 12; // In front of pill vignette

            leftEyeBlindImage = CreateHalfEyeOverlayImage(canvasObj.transform, "LeftEyeBlindOverlay", true);
            rightEyeBlindImage = CreateHalfEyeOverlayImage(canvasObj.transform, "RightEyeBlindOverlay", false);

            eyeBlindCanvas.enabled = false;
        }

        private UnityEngine.UI.Image CreateHalfEyeOverlayImage(Transform parent, string name, bool isLeftEye)
        {
            // Each half is a full-screen image; only its sprite's alpha decides which side of the
            // screen it darkens.
            GameObject imgObj = new GameObject(name);
            imgObj.transform.SetParent(parent, false);

            UnityEngine.UI.Image img = imgObj.AddComponent<UnityEngine.UI.Image>();
            img.raycastTarget = false;
            img.material = null;
            img.type = UnityEngine.UI.Image.Type.Simple;
            img.preserveAspect = false;

            // The sprite is generated with a soft edge.
            img.sprite = CreateHalfEyeBlindSprite(isLeftEye);
            img.color = new Color(0f, 0f, 0f, 0f);

            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            return img;
        }

        private Sprite CreateHalfEyeBlindSprite(bool isLeftEye)
        {
            // Builds a 256×64 black sprite whose alpha covers one side of the screen and fades out
            // across the middle.
            int tw = 256;
            int th = 64;
            Texture2D tex = new Texture2D(tw, th, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[tw * th];

            for (int y = 0; y < th; y++)
            {
                // yCenter runs from -1 at the bottom row to 1 at the top row.
                float yNorm = (float)y / (th - 1);
                // Slight curve in the cut line so it looks organic and steady
                float yCenter = (yNorm * 2f - 1f);
                // The offset is 0 at the middle row and 0.06 at the top and bottom, so the fade
                // band there shifts from 0.44–0.60 to 0.50–0.66 and the edge bows outward.
                float waveOffset = yCenter * yCenter * 0.06f;

                for (int x = 0; x < tw; x++)
                {
                    float xNorm = (float)x / (tw - 1);
                    // The left eye measures distance from the left edge and the right eye from the
                    // right edge, so the two halves mirror each other.
                    float targetNorm = isLeftEye ? xNorm : (1f - xNorm);

                    // Steady fade width
                    float fadeStart = 0.44f + waveOffset;
                    float fadeEnd = 0.60f + waveOffset;

                    float alpha;
                    if (targetNorm <= fadeStart)
                    {
                        alpha = 1.0f;
                    }
                    else if (targetNorm >= fadeEnd)
                    {
                        alpha = 0.0f;
                    }
                    else
                    {
                        // Example on the middle row: a position of 0.52 gives t = 0.5 and alpha
                        // 0.5.
                        float t = (targetNorm - fadeStart) / (fadeEnd - fadeStart);
                        // Hermite smoothstep
                        alpha = 1.0f - (t * t * (3f - 2f * t));
                    }

                    pixels[y * tw + x] = new Color(0f, 0f, 0f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();

            // Pixels per unit and pivot have no visible effect here, because the image stretches
            // the sprite to the whole screen.
            return Sprite.Create(tex, new Rect(0, 0, tw, th), new Vector2(0.5f, 0.5f), 100f);
        }

        private void UpdateEyeBlindOverlay()
        {
            // Clean up if nothing is active
            if (leftEyeBlindTimer <= 0f && rightEyeBlindTimer <= 0f && leftEyeBlindAlpha <= 0.002f && rightEyeBlindAlpha <= 0.002f)
            {
                if (eyeBlindCanvas != null) eyeBlindCanvas.enabled = false;
                return;
            }

            EnsureEyeBlindOverlay();
            if (eyeBlindCanvas == null || leftEyeBlindImage == null || rightEyeBlindImage == null) return;

            // Blind timers stop while the game is paused.
            if (!(CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused))
            {
                if (leftEyeBlindTimer > 0f) leftEyeBlindTimer = Mathf.Max(0f, leftEyeBlindTimer - Time.deltaTime);
                if (rightEyeBlindTimer > 0f) rightEyeBlindTimer = Mathf.Max(0f, rightEyeBlindTimer - Time.deltaTime);
            }

            // Target alpha stops at 0.99, so the screen is never fully blocked.
            float targetLeftAlpha = leftEyeBlindTimer > 1.0f ? 0.99f : Mathf.Clamp01(leftEyeBlindTimer);
            float targetRightAlpha = rightEyeBlindTimer > 1.0f ? 0.99f : Mathf.Clamp01(rightEyeBlindTimer);

            // Darkness comes in fast, at rate 18, and fades slowly, at rate 4.5; both use unscaled
            // time, so fading continues while paused.
            float speedLeft = (targetLeftAlpha > leftEyeBlindAlpha) ? 18.0f : 4.5f;
            float speedRight = (targetRightAlpha > rightEyeBlindAlpha) ? 18.0f : 4.5f;

            leftEyeBlindAlpha = Mathf.Lerp(leftEyeBlindAlpha, targetLeftAlpha, Time.unscaledDeltaTime * speedLeft);
            rightEyeBlindAlpha = Mathf.Lerp(rightEyeBlindAlpha, targetRightAlpha, Time.unscaledDeltaTime * speedRight);

            // Tiny alphas snap to zero once the target is zero, so the lerp does not drift
            // forever.
            if (leftEyeBlindAlpha < 0.004f && targetLeftAlpha == 0f) leftEyeBlindAlpha = 0f;
            if (rightEyeBlindAlpha < 0.004f && targetRightAlpha == 0f) rightEyeBlindAlpha = 0f;

            // Update left eye overlay
            leftEyeBlindImage.color = new Color(0f, 0f, 0f, leftEyeBlindAlpha);
            leftEyeBlindImage.enabled = (leftEyeBlindAlpha > 0.002f);

            // Update right eye overlay
            rightEyeBlindImage.color = new Color(0f, 0f, 0f, rightEyeBlindAlpha);
            rightEyeBlindImage.enabled = (rightEyeBlindAlpha > 0.002f);

            // The canvas is drawn only while at least one half is visible.
            eyeBlindCanvas.enabled = (leftEyeBlindImage.enabled || rightEyeBlindImage.enabled);
        }

        // ==========================================
        // SENTIENT VIOLENT HAND SLAP (ARM DAMAGE)
        // ==========================================
        private void UpdateSentientHandSlapBehavior(ENT_Player player)
        {
            // Counts down a pending slap; the director starts it through TriggerHandSlapWarning.
            if (player == null || player.dead) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (player.hands == null || player.hands.Length <= 2) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            bool gripping = rogueHand.IsHolding() || rogueHand.IsHanging();
            // Gripping, the lock, an open inventory or any pending warning except the eye poke
            // cancels the slap.
            if (gripping || slipWarningActive || IsBetrayalLocked || stealWarningActive || bagGrabWarningActive || rogueDropWarningActive || rogueUseWarningActive || Inventory.IsShowingInventory())
            {
                if (handSlapWarningActive)
                {
                    handSlapWarningActive = false;
                    handSlapWarnTimer = 0f;
                    handSlapTargetIdx = -1;
                }
                return;
            }

            if (handSlapWarningActive)
            {
                ApplyGentleHandTwitch(rogueHand, 0.045f);
                handSlapWarnTimer -= Time.deltaTime;

                if (handSlapWarnTimer <= 0f)
                {
                    // The target index is copied before the state is cleared.
                    int victimIdx = handSlapTargetIdx;
                    handSlapWarningActive = false;
                    handSlapTargetIdx = -1;
                    ExecuteHandSlap(player, victimIdx);
                }
            }
        }

        public bool TriggerHandSlapWarning(ENT_Player player)
        {
            // Starts a 0.4-second slap aimed at a main hand that has more than 5% grip left.
            if (player == null || IsChoking || handSlapWarningActive) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;

            ENT_Player.Hand hand0 = player.hands[0];
            ENT_Player.Hand hand1 = player.hands[1];

            bool hand0HasStam = (hand0 != null && hand0.GetGripStrengthPercent() > 0.05f);
            bool hand1HasStam = (hand1 != null && hand1.GetGripStrengthPercent() > 0.05f);

            if (!hand0HasStam && !hand1HasStam) return false;

            if (hand0HasStam && hand1HasStam)
            {
                // With both hands above 5% the target is chosen at random.
                handSlapTargetIdx = (Random.value < 0.5f) ? 0 : 1;
            }
            else
            {
                handSlapTargetIdx = hand0HasStam ? 0 : 1;
            }

            handSlapWarningActive = true;
            handSlapWarnTimer = 0.40f;

            PlayAudioClip2D(chokeGrabSound, 0.45f);
            Logger.LogInfo($"[PillMod] 3-я рука замахнулась ударить по {(handSlapTargetIdx == 0 ? "левой" : "правой")} руке!");
            return true;
        }

        private void ExecuteHandSlap(ENT_Player player, int targetIdx)
        {
            // Takes a chaos-scaled share of the target hand's maximum grip.
            if (player == null || player.hands == null || player.hands.Length <= 2) return;
            if (targetIdx < 0 || targetIdx > 1) return;

            ENT_Player.Hand targetHand = player.hands[targetIdx];
            ENT_Player.Hand rogueHand = player.hands[2];

            if (targetHand == null || rogueHand == null) return;

            // Scale damage anywhere between 30% stamina and 85% stamina maximum based on chaos
            float chaosMult = ComputeSentientChaosMultiplier(player);
            float t = Mathf.Clamp01((chaosMult - 1f) / 9f);
            // The share runs from 30% at chaos 1 to 85% at chaos 10: chaos 5.5 takes 57.5%, or
            // 57.5 points from a 100-point hand.
            float damageFraction = Mathf.Lerp(0.30f, 0.85f, t);

            float maxStam = targetHand.GetGripStrengthMax();
            float damageAmount = maxStam * damageFraction;

            targetHand.DamageGripStrength(damageAmount);

            // Native localized hand travel lunge & shake
            handSlapLungeDir = (targetIdx == 0) ? -1f : 1f;
            handSlapLungeTimer = 0.22f;

            ApplyGentleHandTwitch(targetHand, 0.11f);
            ApplyGentleHandTwitch(rogueHand, 0.075f);

            PlayAudioClip2D(struggleHitSound, 0.9f);

            handSlapCountdown = Random.Range(26f, 36f);
            Logger.LogInfo($"[PillMod] 3-я рука ударила по {(targetIdx == 0 ? "левой" : "правой")} руке! Потрачено {Mathf.RoundToInt(damageFraction * 100)}% стамины (множитель {chaosMult:F1}x).");
        }

        private bool CanRogueUseThirdHandItem(ENT_Player player, out HandItem handItem)
        {
            // The item in the third hand can be used by the hand itself only when all of the
            // following hold.
            handItem = null;
            if (player == null || player.dead || IsChoking) return false;
            if (player.hands == null || player.hands.Length <= 2) return false;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return false;

            HandItem item = rogueHand.GetHandItem();
            // The item must be active, not used up and not already in an interaction.
            if (item == null || !item.active || item.used || item.IsCurrentlyInteracting()) return false;

            if (item is HandItem_Note) return false;
            // Notes are never used, and a capsule only while more capsules can still be eaten.
            if (item is PillHandItem && !CanEatMorePills) return false;
            if (item.item != null && item.item.HasTag("unpurchased")) return false;
            // Items that cannot be used while hanging are skipped while the player hangs.
            if (!item.canUseWhileHanging && player.IsHanging()) return false;

            handItem = item;
            return true;
        }

        private void UpdateSentientRogueUseBehavior(ENT_Player player)
        {
            // Counts down a pending use and stops a finished use; the director starts it through
            // TriggerRogueItemUseWarning.
            if (player == null || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;

            // Handle safe cleanup of blatant actions after short intervals (0.25s)
            if (rogueUseStopTimer > 0f)
            {
                rogueUseStopTimer -= Time.deltaTime;
                if (rogueUseStopTimer <= 0f)
                {
                    if (rogueUseStopTarget != null && rogueUseStopTarget.gameObject != null)
                    {
                        // The null checks and the catch protect against an item destroyed by its
                        // own use.
                        try { rogueUseStopTarget.StopUse(); } catch { }
                    }
                    rogueUseStopTarget = null;
                }
            }

            if (player.dead || player.hands == null || player.hands.Length <= 2) return;

            bool canUse = CanRogueUseThirdHandItem(player, out _);

            // A pending drop, slip, steal or bag grab cancels the use warning.
            if (!canUse || rogueDropWarningActive || slipWarningActive || stealWarningActive || bagGrabWarningActive)
            {
                rogueUseWarningActive = false;
                rogueUseWarnTimer = 0f;
                if (!canUse)
                {
                    rogueUseCountdown = Random.Range(24f, 34f);
                }
                return;
            }

            if (rogueUseWarningActive)
            {
                ApplyGentleHandTwitch(player.hands[2], 0.045f);
                rogueUseWarnTimer -= Time.deltaTime;

                if (rogueUseWarnTimer <= 0f)
                {
                    rogueUseWarningActive = false;
                    ExecuteRogueItemUse(player);
                }
            }
        }

        public bool TriggerRogueItemUseWarning(ENT_Player player)
        {
            // Starts a 0.55-second use warning, unless another warning is pending or the item
            // cannot be used.
            if (rogueUseWarningActive || rogueDropWarningActive || slipWarningActive || stealWarningActive || bagGrabWarningActive)
            {
                return false;
            }

            if (!CanRogueUseThirdHandItem(player, out HandItem activeItem))
            {
                return false;
            }

            rogueUseWarningActive = true;
            rogueUseWarnTimer = 0.55f;

            PlayAudioClip2D(chokeGrabSound, 0.45f);
            string name = activeItem.item != null ? activeItem.item.itemName : activeItem.name;
            Logger.LogInfo($"[PillMod] 3-я рука собралась сама использовать предмет '{name}'!");
            return true;
        }

        private void ExecuteRogueItemUse(ENT_Player player)
        {
            // Checked again, since the item may have changed during the warning.
            if (!CanRogueUseThirdHandItem(player, out HandItem itemToUse))
            {
                return;
            }

            string name = itemToUse.item != null ? itemToUse.item.itemName : itemToUse.name;

            try
            {
                // Blatantly fire the item (OS Computers, Terminals, Keycards, Barter Zones, etc.)
                itemToUse.TryUse();
                rogueUseStopTarget = itemToUse;
                rogueUseStopTimer = 0.25f;

                ApplyGentleHandTwitch(player.hands[2], 0.070f);
                Logger.LogInfo($"[PillMod] 3-я рука самовольно использовала предмет '{name}'!");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[PillMod] Ошибка самовольного использования '{name}': {ex.Message}");
            }

            rogueUseCountdown = Random.Range(24f, 34f);
        }

        private void UpdateSentientRogueDropBehavior(ENT_Player player)
        {
            // Counts down a pending throw; the director starts it through
            // TriggerRogueItemDropWarning.
            if (player == null || player.dead) return;
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;

            Inventory.ItemHand rogueItemHand = Inventory.instance.itemHands[2];
            // An empty third hand drops any pending throw.
            if (rogueItemHand == null || rogueItemHand.currentItem == null)
            {
                rogueDropWarningActive = false;
                rogueDropWarnTimer = 0f;
                rogueDropCountdown = Random.Range(26f, 34f);
                return;
            }

            if (rogueDropWarningActive)
            {
                if (player.hands[2] != null)
                {
                    ApplyGentleHandTwitch(player.hands[2], 0.045f);
                }

                rogueDropWarnTimer -= Time.deltaTime;
                if (rogueDropWarnTimer <= 0f)
                {
                    rogueDropWarningActive = false;

                    // Instantly toss forward physically
                    if (ForceDropThirdHandItem(player, true))
                    {
                        PlayAudioClip2D(struggleHitSound, 0.7f);
                        Logger.LogInfo("[PillMod] 3-я рука сама выкинула предмет на пол!");
                    }
                }
            }
        }

        public bool TriggerRogueItemDropWarning(ENT_Player player)
        {
            // Starts a 0.65-second throw warning when the third hand holds an item and no choke,
            // drop or use is pending.
            if (player == null || IsChoking) return false;
            if (rogueDropWarningActive || rogueUseWarningActive) return false;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return false;

            if (Inventory.instance.itemHands[2] == null || Inventory.instance.itemHands[2].currentItem == null) return false;

            rogueDropWarningActive = true;
            rogueDropWarnTimer = 0.65f;

            PlayAudioClip2D(chokeGrabSound, 0.45f);
            Logger.LogInfo("[PillMod] 3-я рука задумала выкинуть предмет! (0.65 сек на спасение)");
            return true;
        }

        private void UpdateSentientChokeBehavior(ENT_Player player)
        {
            // Runs a choke: struggle clicks, decay, escape and periodic damage, and it stops the
            // choke on death.
            if (player == null || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;

            if (player.dead)
            {
                if (IsChoking) StopChokeAttack();
                return;
            }

            if (!IsChoking) return;

            bool leftClick = Input.GetMouseButtonDown(0);
            bool rightClick = Input.GetMouseButtonDown(1);

            if (leftClick || rightClick)
            {
                // A left and right click on the same frame count as one left click.
                int currentButton = leftClick ? 0 : 1;
                // Rewards alternating quick clicks: perfect alternation gives 1.25, same button spam gives 0.85
                float pressValue = (lastStruggleButton != -1 && lastStruggleButton != currentButton) ? 1.25f : 0.85f;
                lastStruggleButton = currentButton;

                // Progress is checked right after each click, so escape happens on the click that
                // crosses the threshold.
                chokeStruggleProgress += pressValue;
                chokePushbackImpulse = 1.00f; // Dynamic pushback recoil

                PlayAudioClip2D(struggleHitSound, 0.75f);

                if (currentButton == 0 && player.hands[0] != null) ApplyGentleHandTwitch(player.hands[0], 0.09f);
                if (currentButton == 1 && player.hands[1] != null) ApplyGentleHandTwitch(player.hands[1], 0.09f);

                if (chokeStruggleProgress >= ChokeEscapeThreshold)
                {
                    StopChokeAttack();
                    Logger.LogInfo("[PillMod] Игрок отбился от удушения 3-й руки!");
                    return;
                }
            }

            // Passive decay of struggle progress
            chokeStruggleProgress = Mathf.Max(0f, chokeStruggleProgress - Time.deltaTime * 0.55f);

            // The first damage tick comes 0.85 seconds after the choke starts, then one every 1.15
            // seconds.
            chokeDamageTimer -= Time.deltaTime;
            if (chokeDamageTimer <= 0f)
            {
                chokeDamageTimer = 1.15f;
                PlayAudioClip2D(chokeGrabSound, 0.65f);

                // Each tick deals 0.25 damage of type "choke", with no force or direction.
                Damageable.DamageInfo dmgInfo = new Damageable.DamageInfo
                {
                    amount = 0.25f,
                    type = "choke",
                    tags = new List<string> { "choke", "thirdhand" },
                    position = player.transform.position,
                    direction = Vector3.zero,
                    force = Vector3.zero
                };
                player.Damage(dmgInfo);

                if (CL_UIManager.instance != null)
                {
                    try { CL_UIManager.instance.SetVignette("hurt", 0.45f); } catch { }
                }
            }
        }

        public void StartChokeAttack(ENT_Player player)
        {
            // Starts a choke: every pending warning and lunge is cancelled first, so none
            // completes during it.
            if (player == null || player.hands == null || player.hands.Length <= 2 || IsChoking) return;

            ENT_Player.Hand rogueHand = player.hands[2];
            if (rogueHand == null) return;

            rogueDropWarningActive = false;
            rogueDropWarnTimer = 0f;
            slipWarningActive = false;
            slipWarnTimer = 0f;
            currentHangDuration = 0f;
            stealWarningActive = false;
            stealWarnTimer = 0f;
            stealTargetHandIdx = -1;
            bagGrabWarningActive = false;
            bagGrabWarnTimer = 0f;
            rogueUseWarningActive = false;
            rogueUseWarnTimer = 0f;
            handSlapWarningActive = false;
            handSlapWarnTimer = 0f;
            handSlapTargetIdx = -1;
            handSlapLungeTimer = 0f;
            eyePokeWarningActive = false;
            eyePokeWarnTimer = 0f;
            eyePokeTargetEye = -1;
            eyePokeLungeTimer = 0f;

            // Whatever the third hand holds is dropped without the toss.
            if (rogueHand.GetHandItem() != null || (Inventory.instance != null && Inventory.instance.itemHands != null && Inventory.instance.itemHands.Length > 2 && Inventory.instance.itemHands[2].currentItem != null))
            {
                ForceDropThirdHandItem(player, false);
                Logger.LogInfo("[PillMod] 3-я рука бросила предмет на пол, чтобы начать душить игрока!");
            }

            // A gripping third hand lets go before it starts choking.
            if (rogueHand.IsHolding() || rogueHand.IsHanging())
            {
                player.StopInteraction(2, "", false);
            }

            IsChoking = true;
            chokeStruggleProgress = 0f;
            lastStruggleButton = -1;
            // Resets the struggle and sets the first damage tick.
            chokeDamageTimer = 0.85f;
            chokePushbackImpulse = 0f;

            PlayAudioClip2D(chokeGrabSound, 0.9f);
            Logger.LogInfo("[PillMod] 3-я рука взбунтовалась и начала душить игрока! Отбивайся быстрыми нажатиями ЛКМ и ПКМ!");
        }

        private void StopChokeAttack()
        {
            // Ending a choke restarts the director's cooldown, so the next mischief is about 30
            // seconds away.
            IsChoking = false;
            chokeStruggleProgress = 0f;
            lastStruggleButton = -1;
            chokePushbackImpulse = 0f;

            mischiefCountdown = Random.Range(28f, 32f);
        }

        // ==========================================
        // NATIVE CONTROLS TAB INJECTION
        // ==========================================
        public void TryInjectControlsTab(UI_TabGroup tabGroup)
        {
            // Adds a THIRD HAND tab to a settings tab group that has at least two tabs and looks
            // like the controls group.
            if (tabGroup == null || tabGroup.tabs == null || tabGroup.tabs.Count < 2) return;
            int instId = tabGroup.GetInstanceID();

            // A group already handled is skipped.
            if (injectedTabGroups.Contains(instId)) return;

            UI_TabGroup.Tab existingTab = null;
            bool isControlGroup = false;
            
            foreach (var t in tabGroup.tabs)
            {
                if (t == null) continue;

                // A group that already holds a "thirdhand" tab is recorded and left alone.
                if (string.Equals(t.name, "thirdhand", StringComparison.OrdinalIgnoreCase))
                {
                    injectedTabGroups.Add(instId);
                    return;
                }

                string txt = t.buttonText != null ? (t.buttonText.text ?? "") : "";
                string name = t.name ?? "";

                // A tab named or labelled for the keyboard or bindings marks the group and becomes
                // the template; the loop runs on, so the last such tab wins.
                if (txt.IndexOf("KEYBOARD", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    name.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    name.IndexOf("bind", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isControlGroup = true;
                    existingTab = t;
                }
                else if (txt.IndexOf("CONTROLLER", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isControlGroup = true;
                }
            }

            // A group without a usable template button and panel is not recorded, so it is checked
            // again next time.
            if (!isControlGroup || existingTab == null || existingTab.button == null || existingTab.tabObject == null) return;

            // The group is recorded before the build, so a build that throws is not retried on it.
            injectedTabGroups.Add(instId);

            try
            {
                // 1. Duplicate the native tab button
                GameObject newBtnGo = UnityEngine.Object.Instantiate(existingTab.button.gameObject, existingTab.button.transform.parent);
                newBtnGo.name = "Tab_ThirdHand";
                newBtnGo.SetActive(true);
                newBtnGo.transform.SetAsLastSibling();

                // Components whose type name contains "Localiz" are removed before the label is
                // set.
                StripLocalizationComponents(newBtnGo);

                var btn = newBtnGo.GetComponent<UnityEngine.UI.Button>();
                var btnText = newBtnGo.GetComponentInChildren<TMP_Text>(true);
                if (btnText != null) btnText.text = "THIRD HAND";

                // A fresh click event replaces everything copied from the template, so this button
                // only selects the new tab.
                btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                btn.onClick.AddListener(() =>
                {
                    tabGroup.SelectTab("thirdhand");
                });

                // 2. Duplicate the native tab panel
                GameObject newPanelGo = UnityEngine.Object.Instantiate(existingTab.tabObject, existingTab.tabObject.transform.parent);
                newPanelGo.name = "Panel_ThirdHandBinds";
                newPanelGo.SetActive(false);

                // 3. Find native button rows in the duplicated panel
                Transform contentParent = null;
                GameObject bindRowTemplate = FindBindRowTemplate(newPanelGo, out contentParent);
                
                ThirdHandTabController tabCtrl = newPanelGo.AddComponent<ThirdHandTabController>();
                UnityEngine.UI.Selectable firstSelectableBtn = null;

                if (bindRowTemplate != null && contentParent != null)
                {
                    // A detached copy of one row serves as the template, because the original rows
                    // are destroyed next.
                    GameObject rowsSourceTemplate = UnityEngine.Object.Instantiate(bindRowTemplate);
                    rowsSourceTemplate.SetActive(false);

                    // Clear existing children from content parent
                    for (int i = contentParent.childCount - 1; i >= 0; i--)
                    {
                        // DestroyImmediate removes the old rows at once, so the new rows are the
                        // only children.
                        UnityEngine.Object.DestroyImmediate(contentParent.GetChild(i).gameObject);
                    }

                    // 1. Grab Row
                    tabCtrl.grabValueText = CreateNativeBindRow(rowsSourceTemplate, contentParent, "Row_ThirdHandGrab",
                        "THIRD HAND GRAB / USE", FormatKeyNameEn(GrabKey), () => StartListeningForRebind("grab"), out UnityEngine.UI.Button grabBtn);
                    firstSelectableBtn = grabBtn;

                    // 2. Drop Row
                    tabCtrl.dropValueText = CreateNativeBindRow(rowsSourceTemplate, contentParent, "Row_ThirdHandDrop",
                        "THIRD HAND DROP / STASH", FormatKeyNameEn(DropKey), () => StartListeningForRebind("drop"), out _);

                    // 3. Transfer Row
                    tabCtrl.transferValueText = CreateNativeBindRow(rowsSourceTemplate, contentParent, "Row_ThirdHandTransfer",
                        "THIRD HAND SWAP HAND", FormatKeyNameEn(TransferKey), () => StartListeningForRebind("transfer"), out _);

                    // 4. Reset Row
                    CreateNativeBindRow(rowsSourceTemplate, contentParent, "Row_ThirdHandReset",
                        "RESET THIRD HAND BINDS", "RESET", () =>
                        {
                            ResetBindsToDefault();
                            tabCtrl.RefreshLabels();
                        }, out _);

                    // The detached template is no longer needed once all rows exist.
                    UnityEngine.Object.DestroyImmediate(rowsSourceTemplate);
                }
                else
                {
                    Logger.LogWarning("[PillMod] Не удалось найти шаблон строки бинда в панели Controls.");
                }

                // 4. Register with UI_TabGroup
                UI_TabGroup.Tab newTab = new UI_TabGroup.Tab
                {
                    name = "thirdhand",
                    button = btn,
                    tabObject = newPanelGo,
                    firstSelect = firstSelectableBtn,
                    buttonText = btnText,
                    onlyDev = false
                };

                // Registering the tab lets the group's SelectTab("thirdhand") show the new panel.
                tabGroup.tabs.Add(newTab);

                // The new button starts with the group's closed-tab colours.
                if (btn.targetGraphic != null)
                {
                    btn.targetGraphic.color = tabGroup.closeColor;
                }
                if (tabGroup.changeTextColor && btnText != null)
                {
                    btnText.color = tabGroup.textCloseColor;
                }

                Logger.LogInfo("[PillMod] Нативная 4-я вкладка 'THIRD HAND' успешно добавлена в SETTINGS -> CONTROLS!");
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the settings menu carries on without the tab.
                Logger.LogError($"[PillMod] Ошибка добавления вкладки THIRD HAND в Controls: {ex}");
            }
        }

        private GameObject FindBindRowTemplate(GameObject panelRoot, out Transform contentParent)
        {
            // Finds one bind row to copy and the container it sits in.
            contentParent = null;
            var bindingUi = panelRoot.GetComponentsInChildren<MonoBehaviour>(true)
                .FirstOrDefault(m => m != null && m.GetType().Name == "RebindActionUI");

            if (bindingUi != null)
            {
                // The binding component's transform is followed upward until its parent is a
                // vertical or grid layout or has "Content" in its name, or until the panel root;
                // that last child is taken as the row.
                Transform row = bindingUi.transform;
                while (row.parent != null && row.parent != panelRoot.transform)
                {
                    if (row.parent.GetComponent<UnityEngine.UI.VerticalLayoutGroup>() != null ||
                        row.parent.GetComponent<UnityEngine.UI.GridLayoutGroup>() != null ||
                        row.parent.name.IndexOf("Content", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        break;
                    }
                    row = row.parent;
                }
                contentParent = row.parent;
                return row.gameObject;
            }

            // Without a binding component, the first child of any vertical layout that holds both
            // a button and a text is used.
            var vlgs = panelRoot.GetComponentsInChildren<UnityEngine.UI.VerticalLayoutGroup>(true);
            foreach (var vlg in vlgs)
            {
                for (int i = 0; i < vlg.transform.childCount; i++)
                {
                    Transform child = vlg.transform.GetChild(i);
                    if (child.GetComponentInChildren<UnityEngine.UI.Button>(true) != null &&
                        child.GetComponentInChildren<TMP_Text>(true) != null)
                    {
                        contentParent = vlg.transform;
                        return child.gameObject;
                    }
                }
            }

            return null;
        }

        private TMP_Text CreateNativeBindRow(GameObject template, Transform parent, string objName, string titleText,
            string initialButtonValue, UnityEngine.Events.UnityAction onClickAction, out UnityEngine.UI.Button actionButton)
        {
            // Copies the row template under the container and turns it into one plain bind row.
            GameObject rowObj = UnityEngine.Object.Instantiate(template, parent);
            rowObj.name = objName;
            rowObj.SetActive(true);

            var comps = rowObj.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var comp in comps)
            {
                if (comp == null) continue;
                string typeName = comp.GetType().Name;
                // The game's binding components and any localisation components are removed, so
                // none of them act on the copy.
                if (typeName == "RebindActionUI" ||
                    typeName == "ControlSettingBinder" ||
                    typeName.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
            }

            var buttons = rowObj.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            // Only the first button is kept as the action button, and any others are hidden.
            actionButton = buttons.Length > 0 ? buttons[0] : null;
            for (int i = 1; i < buttons.Length; i++)
            {
                buttons[i].gameObject.SetActive(false);
            }

            TMP_Text btnText = null;
            if (actionButton != null)
            {
                actionButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                actionButton.onClick.AddListener(onClickAction);
                btnText = actionButton.GetComponentInChildren<TMP_Text>(true);
                if (btnText != null)
                {
                    btnText.text = initialButtonValue;
                }
            }

            // The first text outside the action button becomes the row title.
            var texts = rowObj.GetComponentsInChildren<TMP_Text>(true);
            foreach (var txt in texts)
            {
                if (txt == btnText) continue;
                if (actionButton != null && txt.transform.IsChildOf(actionButton.transform)) continue;
                
                txt.text = titleText;
                break;
            }

            // Returns the button's own text so the caller can update the shown key.
            return btnText;
        }

        private void StripLocalizationComponents(GameObject go)
        {
            var mbs = go.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var mb in mbs)
            {
                if (mb == null) continue;
                if (mb.GetType().Name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
        }

        private void HandleThirdHandItemActions(ENT_Player player)
        {
            // The drop and transfer keys act only while the game is not paused.
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length <= 2) return;

            Inventory.ItemHand rogueItemHand = Inventory.instance.itemHands[2];
            if (rogueItemHand == null) return;

            // The drop key puts the third hand's item 0.8 m ahead of the camera, passing whether
            // the inventory is open, and falls back to placing it in the world directly.
            if (Input.GetKeyDown(DropKey))
            {
                if (rogueItemHand.currentItem != null)
                {
                    bool isInventoryOpen = Inventory.IsShowingInventory();
                    Vector3 dropPos = player.cam != null ?
                        player.cam.transform.position + player.cam.transform.forward * 0.8f :
                        player.transform.position + player.transform.forward * 0.8f;

                    if (!Inventory.instance.DropItemFromHand(dropPos, 2, isInventoryOpen, true, false))
                    {
                        if (rogueItemHand.currentItem != null)
                        {
                            Inventory.instance.DropItemIntoWorld(rogueItemHand.currentItem, dropPos, true);
                        }
                    }
                }
            }

            if (Input.GetKeyDown(TransferKey))
            {
                TransferBetweenThirdAndMainHands();
            }
        }

        private void TransferBetweenThirdAndMainHands()
        {
            // Rotates items through the three hands: left goes to the third hand, the third hand's
            // item to the right, and the right one to the left.
            if (Inventory.instance == null || Inventory.instance.itemHands == null || Inventory.instance.itemHands.Length < 3) return;

            Item leftHandItem = Inventory.instance.itemHands[0].currentItem;
            Item rogueHandItem = Inventory.instance.itemHands[2].currentItem;
            Item rightHandItem = Inventory.instance.itemHands[1].currentItem;

            if (leftHandItem == null && rogueHandItem == null && rightHandItem == null) return;

            // All hands are emptied before any item is placed, so every target slot is free.
            // Example: left A, third empty, right B becomes third A, left B and right empty.
            if (leftHandItem != null) Inventory.instance.ClearItemFromHand(leftHandItem);
            if (rogueHandItem != null) Inventory.instance.ClearItemFromHand(rogueHandItem);
            if (rightHandItem != null) Inventory.instance.ClearItemFromHand(rightHandItem);

            if (leftHandItem != null) Inventory.instance.AddItemToHand(leftHandItem, 2);
            if (rogueHandItem != null) Inventory.instance.AddItemToHand(rogueHandItem, 1);
            if (rightHandItem != null) Inventory.instance.AddItemToHand(rightHandItem, 0);
        }

        private KeyCode DetectAnyPressedKey()
        {
            // Mouse buttons 3 to 7 (KeyCode.Mouse2 to Mouse6) are checked first.
            for (int b = 2; b <= 6; b++)
            {
                KeyCode mouseKey = KeyCode.Mouse0 + b;
                if (Input.GetKeyDown(mouseKey)) return mouseKey;
            }

            // Then every key code is checked, skipping None, Escape and the two main mouse
            // buttons, so left and right click can never be bound.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || k == KeyCode.Escape || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
                if (Input.GetKeyDown(k)) return k;
            }
            return KeyCode.None;
        }

        private void ApplyRebind(string target, KeyCode key)
        {
            // An unknown target changes nothing, but the config is still saved.
            if (target == "grab") cfgGrabKey.Value = key;
            else if (target == "drop") cfgDropKey.Value = key;
            else if (target == "transfer") cfgTransferKey.Value = key;
            Config.Save();
            Logger.LogInfo($"[PillMod] Rebound {target} -> {FormatKeyNameEn(key)}");
        }

        private void TryAddNativeThirdHand(ENT_Player player)
        {
            // Grafts a third hand onto a two-handed player by copying the right hand's model, UI
            // and private arrays; everything runs inside one try, so a failure leaves the player
            // two-handed and is logged.
            if (player == null || player.hands == null || player.hands.Length != 2) return;

            ENT_Player.Hand leftHand = player.hands[0];
            ENT_Player.Hand rightHand = player.hands[1];
            if (leftHand == null || rightHand == null || rightHand.handModel == null) return;

            try
            {
                UnityEngine.UI.Image thirdInteractImg = null;
                UnityEngine.UI.Image thirdInteractOverlay = null;

                if (CL_UIManager.instance != null)
                {
                    // Adds a third interaction icon only when there are exactly two; a third one
                    // that already exists is reused.
                    if (CL_UIManager.instance.interactImages != null && CL_UIManager.instance.interactImages.Length == 2)
                    {
                        UnityEngine.UI.Image rightImg = CL_UIManager.instance.interactImages[1];
                        if (rightImg != null)
                        {
                            GameObject imgObj = UnityEngine.Object.Instantiate(rightImg.gameObject, rightImg.transform.parent);
                            imgObj.name = "InteractImage_ThirdHand";
                            thirdInteractImg = imgObj.GetComponent<UnityEngine.UI.Image>();
                            RectTransform rt = thirdInteractImg.rectTransform;
                            // The copy sits centred horizontally, 30 units below the right-hand
                            // icon.
                            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y - 30f);
                        }
                        // The array is still grown to three when the right icon is missing,
                        // leaving slot 2 null.
                        CL_UIManager.instance.interactImages = new UnityEngine.UI.Image[]
                        {
                            CL_UIManager.instance.interactImages[0],
                            CL_UIManager.instance.interactImages[1],
                            thirdInteractImg
                        };
                    }
                    else if (CL_UIManager.instance.interactImages != null && CL_UIManager.instance.interactImages.Length > 2)
                    {
                        thirdInteractImg = CL_UIManager.instance.interactImages[2];
                    }

                    if (CL_UIManager.instance.interactOverlays != null && CL_UIManager.instance.interactOverlays.Length == 2)
                    {
                        UnityEngine.UI.Image rightOverlay = CL_UIManager.instance.interactOverlays[1];
                        if (rightOverlay != null)
                        {
                            GameObject imgObj = UnityEngine.Object.Instantiate(rightOverlay.gameObject, rightOverlay.transform.parent);
                            imgObj.name = "InteractOverlay_ThirdHand";
                            thirdInteractOverlay = imgObj.GetComponent<UnityEngine.UI.Image>();
                            RectTransform rt = thirdInteractOverlay.rectTransform;
                            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y - 30f);
                        }
                        CL_UIManager.instance.interactOverlays = new UnityEngine.UI.Image[]
                        {
                            CL_UIManager.instance.interactOverlays[0],
                            CL_UIManager.instance.interactOverlays[1],
                            thirdInteractOverlay
                        };
                    }
                    else if (CL_UIManager.instance.interactOverlays != null && CL_UIManager.instance.interactOverlays.Length > 2)
                    {
                        thirdInteractOverlay = CL_UIManager.instance.interactOverlays[2];
                    }
                }

                // The player's grab-anywhere arrays are grown to three slots; the third handhold
                // is a copy of the right one.
                CL_Handhold[] fakeHands = fiGrabFakeHandholds?.GetValue(player) as CL_Handhold[];
                if (fakeHands != null && fakeHands.Length == 2)
                {
                    CL_Handhold[] newFakeHands = new CL_Handhold[3];
                    newFakeHands[0] = fakeHands[0];
                    newFakeHands[1] = fakeHands[1];
                    if (fakeHands[1] != null)
                    {
                        GameObject fakeObj = UnityEngine.Object.Instantiate(fakeHands[1].gameObject, fakeHands[1].transform.parent);
                        fakeObj.name = "GrabAnywhereFakeHandhold_Third";
                        newFakeHands[2] = fakeObj.GetComponent<CL_Handhold>();
                    }
                    fiGrabFakeHandholds.SetValue(player, newFakeHands);
                }

                Vector3[] grabPositions = fiGrabPositions?.GetValue(player) as Vector3[];
                if (grabPositions != null && grabPositions.Length == 2)
                {
                    fiGrabPositions.SetValue(player, new Vector3[] { grabPositions[0], grabPositions[1], Vector3.zero });
                }

                Transform[] grabHits = fiGrabHits?.GetValue(player) as Transform[];
                if (grabHits != null && grabHits.Length == 2)
                {
                    fiGrabHits.SetValue(player, new Transform[] { grabHits[0], grabHits[1], null });
                }

                // Center pivot between native left and right hands
                var leftParent = leftHand.handModel.parent;
                var rightParent = rightHand.handModel.parent;

                Transform modelParent;
                // A centre pivot is made only when the two hand parents differ and share one
                // parent; otherwise the copy sits under the right hand's parent.
                if (leftParent != null && rightParent != null && leftParent != rightParent && leftParent.parent == rightParent.parent)
                {
                    GameObject pivotObj = new GameObject("ThirdHandRoot_Center");
                    pivotObj.transform.SetParent(rightParent.parent, false);

                    Vector3 midPos = (leftParent.localPosition + rightParent.localPosition) * 0.5f;
                    // The pivot sits at the horizontal centre, at the average height and depth
                    // less 0.04, with the right parent's scale.
                    pivotObj.transform.localPosition = new Vector3(0f, midPos.y - 0.04f, midPos.z);
                    pivotObj.transform.localRotation = Quaternion.identity;
                    pivotObj.transform.localScale = rightParent.localScale;
                    modelParent = pivotObj.transform;
                }
                else
                {
                    modelParent = rightParent;
                }

                // The new hand model is a copy of the right hand model.
                GameObject altModelObj = UnityEngine.Object.Instantiate(rightHand.handModel.gameObject, modelParent);
                altModelObj.name = "HandModel_ThirdMiddle";
                altModelObj.SetActive(true);

                var injectedItems = altModelObj.GetComponentsInChildren<HandItem>(true);
                foreach (var injected in injectedItems)
                {
                    // Any held-item objects copied from the right hand are destroyed.
                    UnityEngine.Object.DestroyImmediate(injected.gameObject);
                }

                ViewSway leftSway = leftHand.handModel.GetComponent<ViewSway>();
                ViewSway rightSway = rightHand.handModel.GetComponent<ViewSway>();
                ViewSway altSway = altModelObj.GetComponent<ViewSway>();

                // Rest positions come from the sway component's private start position when it can
                // be read, otherwise from the current local position.
                Vector3 leftInitPos = (leftSway != null && fiViewSwayInitialPos != null)
                    ? (Vector3)fiViewSwayInitialPos.GetValue(leftSway)
                    : leftHand.handModel.localPosition;

                Vector3 rightInitPos = (rightSway != null && fiViewSwayInitialPos != null)
                    ? (Vector3)fiViewSwayInitialPos.GetValue(rightSway)
                    : rightHand.handModel.localPosition;

                Vector3 restingPos;
                // Under the centre pivot the right hand's height and depth are used at x 0; under
                // the right parent the two hands' rest points are averaged, less 0.04 in height.
                if (modelParent != rightParent)
                {
                    restingPos = new Vector3(0f, rightInitPos.y, rightInitPos.z);
                }
                else
                {
                    restingPos = new Vector3(0f, (leftInitPos.y + rightInitPos.y) * 0.5f - 0.04f, (leftInitPos.z + rightInitPos.z) * 0.5f);
                }

                altModelObj.transform.localPosition = restingPos;
                altModelObj.transform.localRotation = Quaternion.identity;
                Vector3 altModelScale = rightHand.handModel.localScale * 0.9f;
                // The copy is 0.9 times the right hand's size with a positive x scale, so a right
                // hand mirrored by a negative x scale is not mirrored in the third hand.
                altModelScale.x = Mathf.Abs(altModelScale.x);
                altModelObj.transform.localScale = altModelScale;

                if (altSway != null && fiViewSwayInitialPos != null)
                {
                    // Setting the sway start position keeps the copy from swaying back to the
                    // right hand's rest point.
                    fiViewSwayInitialPos.SetValue(altSway, restingPos);
                }

                SpriteRenderer foundBaseSprite = null;
                SpriteRenderer foundForegroundSprite = null;
                foreach (var sr in altModelObj.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    sr.gameObject.SetActive(true);
                    sr.enabled = true;
                    sr.transform.localRotation = Quaternion.identity; // Clean native sprites
                    
                    // Each sprite gets its own material copy, so stamina values set for the third
                    // hand do not change the right hand.
                    if (sr.sharedMaterial != null) sr.sharedMaterial = new Material(sr.sharedMaterial);
                    // The first sprite renderer found becomes the hand sprite and the second the
                    // foreground sprite.
                    if (foundBaseSprite == null) foundBaseSprite = sr;
                    else if (foundForegroundSprite == null) foundForegroundSprite = sr;
                }

                // Starts with the right hand's "normal" pose, then "open", then its current
                // sprite.
                Sprite initialSprite = rightHand.GetPoseSprite("normal") ?? rightHand.GetPoseSprite("open") ?? (rightHand.handSprite != null ? rightHand.handSprite.sprite : null);
                if (foundBaseSprite != null && initialSprite != null)
                {
                    foundBaseSprite.sprite = initialSprite;
                }

                // The new hand has id 2, copies of the right hand's poses and drag, and the right
                // hand's maximum grip as its grip.
                ENT_Player.Hand altHand = new ENT_Player.Hand
                {
                    id = 2,
                    handModel = altModelObj.transform,
                    handSprite = foundBaseSprite,
                    handForegroundSprite = foundForegroundSprite,
                    handPoses = rightHand.handPoses != null 
                        ? new List<ENT_Player.Hand.HandPoses>(rightHand.handPoses)
                        : new List<ENT_Player.Hand.HandPoses>(),
                    fireButton = "ThirdHand",
                    throwButton = "ThirdHandThrow",
                    uiInteract = thirdInteractImg,
                    uiInteractOverlay = thirdInteractOverlay,
                    dragMult = rightHand.dragMult,
                    gripStrength = rightHand.GetGripStrengthMax()
                };

                altHand.SetCanInteract(true);
                altHand.handBase = altModelObj.GetComponentInChildren<Hand_Base>(true);

                // A matching third item hand is added only when the inventory has exactly two.
                if (Inventory.instance != null && Inventory.instance.itemHands != null && Inventory.instance.itemHands.Length == 2)
                {
                    Inventory.ItemHand rightInvHand = Inventory.instance.itemHands[1];
                    Transform altInventoryRoot = null;
                    if (rightInvHand != null && rightInvHand.handInventoryRoot != null)
                    {
                        GameObject invRootObj = new GameObject("HandInventoryRoot_Third");
                        invRootObj.transform.SetParent(rightInvHand.handInventoryRoot.parent, false);
                        // The inventory root copies the right root's height and depth at x 0.
                        invRootObj.transform.localPosition = new Vector3(0f, rightInvHand.handInventoryRoot.localPosition.y, rightInvHand.handInventoryRoot.localPosition.z);
                        altInventoryRoot = invRootObj.transform;
                    }

                    Inventory.ItemHand altInvHand = new Inventory.ItemHand
                    {
                        currentItem = null,
                        currentItemNumber = -1,
                        handInventoryRoot = altInventoryRoot,
                        handModel = altSway,
                        hand = altHand
                    };
                    altHand.inventoryHand = altInvHand;

                    Inventory.instance.itemHands = new Inventory.ItemHand[]
                    {
                        Inventory.instance.itemHands[0],
                        Inventory.instance.itemHands[1],
                        altInvHand
                    };
                }

                // Initialize runs after the inventory hand is attached.
                altHand.Initialize(player);

                // Re-force clamped resting position after UpdateData rebinds native sway
                if (altSway != null && fiViewSwayInitialPos != null)
                {
                    fiViewSwayInitialPos.SetValue(altSway, restingPos);
                }
                
                // Both sprites sort two below their copied order, so the third hand draws behind
                // the main hands on the same sorting layer.
                if (foundBaseSprite != null)
                    altHand.SetSortingOrder(foundBaseSprite.sortingOrder - 2, (foundForegroundSprite != null) ? foundForegroundSprite.sortingOrder - 2 : foundBaseSprite.sortingOrder - 1);

                // Replacing the array is the last step; from the next Update the hand count is
                // three and the hostile behaviours run.
                player.hands = new ENT_Player.Hand[]
                {
                    leftHand,
                    rightHand,
                    altHand
                };

                Logger.LogInfo("[PillMod] Native 3rd hand activated at center (-90 deg).");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[PillMod] Ошибка создания нативной 3-й руки: {ex}");
            }
        }

        /// <summary>
        /// Time of the next machine scan, in scaled game time.
        /// </summary>
        private float nextPerkMachineScanTime = 0f;
        /// <summary>
        /// Unscaled time before which rebind key presses are ignored.
        /// </summary>
        private float rebindIgnoreUntil = 0f;

        private void EnsureMutagenVignette()
        {
            // Builds the green vignette once, from the game's bloodied vignette if one can be
            // found.
            if (mutagenVignetteImage != null) return;

            Sprite baseSprite = null;
            Texture2D baseTex = null;

            // 1. Search in CL_UIManager vignettes
            if (CL_UIManager.instance != null && CL_UIManager.instance.vignettes != null)
            {
                foreach (var v in CL_UIManager.instance.vignettes)
                {
                    if (v == null || v.image == null || v.image.sprite == null) continue;
                    string texName = v.image.sprite.texture != null ? v.image.sprite.texture.name : "";
                    if (texName.IndexOf("Bloodied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (!string.IsNullOrEmpty(v.name) && v.name.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        baseSprite = v.image.sprite;
                        break;
                    }
                }
            }

            // 2. Fallback global search for Sprite
            if (baseSprite == null)
            {
                Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                foreach (var s in sprites)
                {
                    if (s == null) continue;
                    if (s.name.IndexOf("BloodiedVignette", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        baseSprite = s;
                        break;
                    }
                }
            }

            // 3. Fallback global search for Texture2D
            if (baseSprite == null)
            {
                Texture2D[] texs = Resources.FindObjectsOfTypeAll<Texture2D>();
                foreach (var t in texs)
                {
                    if (t == null) continue;
                    if (t.name.IndexOf("BloodiedVignette", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        baseTex = t;
                        break;
                    }
                }
            }

            // 4. Final generic fallback (any 'hurt' vignette)
            if (baseSprite == null && baseTex == null && CL_UIManager.instance != null && CL_UIManager.instance.vignettes != null)
            {
                foreach (var v in CL_UIManager.instance.vignettes)
                {
                    if (v != null && v.image != null && v.image.sprite != null)
                    {
                        if (string.Equals(v.name, "hurt", StringComparison.OrdinalIgnoreCase))
                        {
                            baseSprite = v.image.sprite;
                            break;
                        }
                    }
                }
            }

            // Recolour to mutagen green
            Sprite greenSprite = baseSprite != null ? CreateRecoloredGreenSprite(baseSprite) : CreateRecoloredGreenSpriteFromTexture(baseTex);

            // With no sprite and a failed texture recolour, nothing is built and the next call
            // searches again.
            if (greenSprite == null && baseSprite == null)
            {
                return; // no valid base vignette found to inject
            }

            // Create high-priority Canvas to match native framing
            GameObject canvasObj = new GameObject("MutagenGreenVignetteCanvas");
            // DontDestroyOnLoad keeps the canvas across scenes, and its sorting order of 10 places
            // it below the blindness canvas.
            DontDestroyOnLoad(canvasObj);
            mutagenVignetteCanvas = canvasObj.AddComponent<Canvas>();
            mutagenVignetteCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            mutagenVignetteCanvas.sortingOrder = 10;

            GameObject imgObj = new GameObject("MutagenGreenVignetteImage");
            imgObj.transform.SetParent(canvasObj.transform, false);

            mutagenVignetteImage = imgObj.AddComponent<Image>();
            mutagenVignetteImage.raycastTarget = false;
            mutagenVignetteImage.material = null;
            mutagenVignetteImage.type = Image.Type.Simple;
            mutagenVignetteImage.preserveAspect = false;

            RectTransform rt = mutagenVignetteImage.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // This scale is replaced every frame by UpdateMutagenVignette.
            rt.localScale = new Vector3(1.1f, 1.1f, 1f);

            if (greenSprite != null)
            {
                mutagenVignetteImage.sprite = greenSprite;
                mutagenVignetteImage.color = new Color(1f, 1f, 1f, 0f);

                Color pixCorner = greenSprite.texture.GetPixel(10, 10);
                Logger.LogInfo($"[PillMod] Кровавая виньетка перекрашена в зелёный мутаген ({greenSprite.texture.width}x{greenSprite.texture.height}, corner={pixCorner}).");
            }
            else
            {
                // Fallback: the base sprite tinted green
                mutagenVignetteImage.sprite = baseSprite;
                // If recolouring failed, the original sprite is tinted green with a colour
                // instead.
                mutagenVignetteImage.color = new Color(0.16f, 1f, 0.25f, 0f);
            }

            mutagenVignetteCanvas.enabled = false;
        }

        private Sprite CreateRecoloredGreenSprite(Sprite source)
        {
            // Makes a green copy of a sprite's pixels.
            if (source == null || source.texture == null) return null;

            Texture2D srcTex = source.texture;
            Rect r = source.textureRect;

            // A sprite that fills its whole texture goes through the texture path directly.
            if (Mathf.RoundToInt(r.x) == 0 && Mathf.RoundToInt(r.y) == 0 &&
                Mathf.RoundToInt(r.width) == srcTex.width && Mathf.RoundToInt(r.height) == srcTex.height)
            {
                return CreateRecoloredGreenSpriteFromTexture(srcTex, source.pixelsPerUnit);
            }

            try
            {
                int w = Mathf.RoundToInt(r.width);
                int h = Mathf.RoundToInt(r.height);
                if (w <= 0 || h <= 0) return null;

                // For an atlas sprite the whole texture is blitted to a temporary render texture
                // and only the sprite's rect is read back; the blit-and-read path works even when
                // the texture is not marked readable.
                RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture old = RenderTexture.active;
                RenderTexture.active = rt;
                GL.Clear(true, true, Color.clear);
                Graphics.Blit(srcTex, rt);

                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                // The previous active render texture is restored and the temporary one released
                // before recolouring.
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);

                ApplyGreenMutagenTintToPixels(tex);

                tex.filterMode = srcTex.filterMode;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();

                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[PillMod] Не удалось перекрасить спрайт виньетки: {ex.Message}");
                return null;
            }
        }

        private Sprite CreateRecoloredGreenSpriteFromTexture(Texture2D srcTex, float ppu = 100f)
        {
            // Copies a whole texture through a temporary render texture, recolours it and wraps it
            // in a centred sprite.
            if (srcTex == null) return null;

            try
            {
                int w = srcTex.width;
                int h = srcTex.height;
                if (w <= 0 || h <= 0) return null;

                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture old = RenderTexture.active;
                RenderTexture.active = rt;
                GL.Clear(true, true, Color.clear);
                Graphics.Blit(srcTex, rt);

                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);

                ApplyGreenMutagenTintToPixels(tex);

                tex.filterMode = srcTex.filterMode;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.Apply();

                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), ppu);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[PillMod] Не удалось перекрасить текстуру виньетки: {ex.Message}");
                return null;
            }
        }

        private void ApplyGreenMutagenTintToPixels(Texture2D tex)
        {
            // Turns each visible pixel green, driven by its brightest channel: pure red (1,0,0)
            // becomes (0.12, 1, 0.16) at the same alpha.
            Color[] pixels = tex.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                // Almost transparent pixels are left as they are.
                if (p.a <= 0.002f) continue;

                float lum = Mathf.Max(p.r, Mathf.Max(p.g, p.b));

                float r = Mathf.Clamp01(p.g * 0.45f + lum * 0.12f);
                float g = Mathf.Clamp01(lum * 1.25f + 0.12f * p.a);
                float b = Mathf.Clamp01(p.b * 0.45f + lum * 0.16f);

                pixels[i] = new Color(r, g, b, p.a);
            }
            tex.SetPixels(pixels);
        }

        private void UpdateMutagenVignette()
        {
            // With nothing eaten and the vignette faded out, the canvas is hidden and nothing is
            // built.
            if (PillsEaten <= 0 && currentVignetteAlpha <= 0.001f)
            {
                if (mutagenVignetteCanvas != null) mutagenVignetteCanvas.enabled = false;
                return;
            }

            EnsureMutagenVignette();
            if (mutagenVignetteImage == null) return;

            float targetAlpha = 0f;
            float targetScale = 1.12f;

            // Before the unlock, each capsule tightens the vignette: at two capsules the base
            // alpha is 0.55 and the scale 1.06, with a pulse of amplitude 0.054 at 2.9 radians per
            // second.
            if (!ThirdHandUnlocked && PillsEaten > 0)
            {
                // The count is clamped to 1 through 4, so four capsules give the strongest step.
                int clampedEaten = Mathf.Clamp(PillsEaten, 1, 4);

                // Window ranges from wide, soft corner shadows to extremely tight close-ups as pills increase.
                // Alpha represents "opacity/darkness". Higher alpha = stronger green darkening borders = lower field of view!
                float[] targetAlphaValues = new float[] { 0f, 0.32f, 0.55f, 0.78f, 0.96f };
                float[] scaleValues = new float[] { 1.14f, 1.09f, 1.06f, 1.03f, 1.00f };

                // Gentle, steady active breathing pulse on top
                float steadyPulse = Mathf.Sin(Time.unscaledTime * (1.8f + clampedEaten * 0.55f)) * (0.030f + clampedEaten * 0.012f);

                targetAlpha = Mathf.Clamp01(targetAlphaValues[clampedEaten] + steadyPulse);
                targetScale = scaleValues[clampedEaten] - steadyPulse * 0.02f;
            }
            else if (unlockFlashTimer > 0f)
            {
                // After the unlock a short full-strength flash plays, then the vignette fades
                // away.
                unlockFlashTimer -= Time.unscaledDeltaTime;
                targetAlpha = 1.0f;
                targetScale = 0.99f;
            }
            else
            {
                targetAlpha = 0f;
                targetScale = 1.14f;
            }

            // The fade after the unlock is slower, rate 2.5 instead of 5; unscaled time keeps it
            // moving while paused.
            float speed = ThirdHandUnlocked ? 2.5f : 5.0f;
            currentVignetteAlpha = Mathf.Lerp(currentVignetteAlpha, targetAlpha, Time.unscaledDeltaTime * speed);
            currentVignetteScale = Mathf.Lerp(currentVignetteScale, targetScale, Time.unscaledDeltaTime * speed);

            // A tiny alpha snaps to zero when the target is zero.
            if (currentVignetteAlpha < 0.004f && targetAlpha == 0f) currentVignetteAlpha = 0f;

            bool showCanvas = (currentVignetteAlpha > 0.002f);

            Color c = mutagenVignetteImage.color;
            c.a = currentVignetteAlpha;
            mutagenVignetteImage.color = c;
            mutagenVignetteImage.rectTransform.localScale = new Vector3(currentVignetteScale, currentVignetteScale, 1f);
            mutagenVignetteImage.enabled = showCanvas;

            if (mutagenVignetteCanvas != null)
            {
                mutagenVignetteCanvas.enabled = showCanvas;
            }
        }

        /// <summary>
        /// Frame of the last console summon, so two calls in one frame spawn one capsule.
        /// </summary>
        private int lastSummonFrame = -1;

        // --- Commands Console Integration ---
        private void TryRegisterConsoleCommand()
        {
            // Registers "funsummon" once the game console exists.
            if (consoleRegistered || CommandConsole.instance == null) return;

            // When the other mod named in this string is loaded, nothing is registered here and
            // the work is counted as done.
            object potatoMod = GetLoadedModInstance("WhiteKnuckleNukeMod.NukeGunMod");
            if (potatoMod != null)
            {
                consoleRegistered = true;
                Logger.LogInfo("[PillMod] Команда Funsummon item_capsule подключена к общему реестру Funsummon (NedoMod).");
                return;
            }

            try
            {
                CommandConsole.AddCommand("funsummon", OnFunSummonCommand, false);
                consoleRegistered = true;
                Logger.LogInfo($"[PillMod] Команда консоли зарегистрирована: Funsummon {PillPrefabName}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[PillMod] Ошибка регистрации команды Funsummon: {ex.Message}");
            }
        }

        private static object GetLoadedModInstance(string typeFullName)
        {
            // Looks up a type by full name in every loaded assembly and returns its public static
            // Instance value; null when no assembly has the type or the type has no such property.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(typeFullName, false);
                if (type != null)
                {
                    PropertyInfo prop = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null)
                    {
                        return prop.GetValue(null);
                    }
                }
            }
            return null;
        }

        private void OnFunSummonCommand(string[] args)
        {
            // Lists the capsule, plus the other item when the other mod is loaded.
            object potatoMod = GetLoadedModInstance("WhiteKnuckleNukeMod.NukeGunMod");
            string availableItems = potatoMod != null ? $"{PillPrefabName}, item_potatogun" : PillPrefabName;

            if (args == null || args.Length == 0)
            {
                CommandConsole.Log($"Usage: Funsummon <{availableItems}>");
                return;
            }

            // The item name is matched without regard to case.
            if (string.Equals(args[0], PillPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                bool success = SpawnPillInWorld();
                if (success)
                    CommandConsole.Log($"Summoned {PillPrefabName}!");
                else
                    CommandConsole.LogError($"Cannot summon {PillPrefabName} right now (load into a level first).");
                return;
            }

            if (string.Equals(args[0], "item_potatogun", StringComparison.OrdinalIgnoreCase) && potatoMod != null)
            {
                // The other mod's spawn method is found and called by reflection, and its result
                // is cast to bool.
                MethodInfo spawnPotatoMethod = potatoMod.GetType().GetMethod("SpawnNukeItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (spawnPotatoMethod != null && (bool)spawnPotatoMethod.Invoke(potatoMod, null))
                {
                    CommandConsole.Log("Summoned item_potatogun!");
                }
                else
                {
                    CommandConsole.LogError("Cannot summon item_potatogun right now (load into a level first).");
                }
                return;
            }

            CommandConsole.LogError($"Unknown item '{args[0]}'. Available: {availableItems}");
        }

        // --- Gameplay Logic ---
        public void OnPillEaten()
        {
            // Ignored once the hand is unlocked or the count is full.
            if (!CanEatMorePills) return;

            PillsEaten++;
            PlayAudioClip2D(swallowSound, 0.85f);
            Logger.LogInfo($"[PillMod] Пилюля съедена ({PillsEaten}/{PillsRequired})");

            // The fifth capsule unlocks the hand, starts a quarter-second green flash and grafts
            // the hand straight away when a player exists.
            if (!ThirdHandUnlocked && PillsEaten >= PillsRequired)
            {
                ThirdHandUnlocked = true;
                unlockFlashTimer = 0.25f;

                PlayAudioClip2D(mutateSound, 0.95f);

                ENT_Player player = ENT_Player.GetPlayer();
                if (player != null)
                {
                    TryAddNativeThirdHand(player);
                }
                Logger.LogInfo("[PillMod] 5 пилюль съедено! Нативная 3-я рука активирована!");
            }
        }

        // --- Audio Playback Helpers ---
        private void PlayAudioClip2D(AudioClip clip, float volume)
        {
            // Plays a clip at the camera through a temporary object that is destroyed 0.15 seconds
            // after the clip ends.
            if (clip == null || Camera.main == null) return;
            GameObject soundObj = new GameObject("PillModAudio");
            soundObj.transform.position = Camera.main.transform.position;
            AudioSource src = soundObj.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            // Spatial blend 0 makes the sound 2D, so its volume does not depend on position.
            src.spatialBlend = 0f;
            src.Play();
            Destroy(soundObj, clip.length + 0.15f);
        }

        // --- Native Item Template Setup ---
        private bool EnsurePillTemplates()
        {
            // Builds the capsule's world prefab and hand item once, from donor items in the game's
            // asset database; false until that database has items.
            if (pillItemTemplate != null && pillHandTemplate != null) return true;

            WKAssetDatabase combinedAssets = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (combinedAssets == null || combinedAssets.itemPrefabs == null || combinedAssets.itemPrefabs.Count == 0)
            {
                Logger.LogWarning("[PillMod] База предметов игры еще не загружена (зайди на уровень).");
                return false;
            }

            GameObject pillDonor = null;
            // Keywords are tried in order, so an earlier keyword wins even when a later keyword's
            // prefab comes first in the list.
            string[] pillDonorKeywords = new string[] { "Food", "Can", "Pill", "Beans", "Ration", "Flare", "Piton", "Flashlight", "Hammer" };
            string[] excludedKeywords = new string[] { "BanHammer", "Cosmetic", "Roach", "Grub", "Bug", "Flier", "Creature", "Barnacle", "Hand", "Eye", "Meat", "Organ", "Fish" };

            foreach (string kw in pillDonorKeywords)
            {
                foreach (GameObject go in combinedAssets.itemPrefabs)
                {
                    if (go == null || go.name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    bool isExcluded = false;
                    foreach (string ex in excludedKeywords)
                    {
                        if (go.name.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isExcluded = true;
                            break;
                        }
                    }
                    if (isExcluded) continue;

                    Item_Object checkObj = go.GetComponent<Item_Object>();
                    // A donor needs an item component with item data, a clickable component and a
                    // mesh renderer.
                    if (checkObj != null && checkObj.itemData != null && go.GetComponent<Clickable>() != null && go.GetComponentInChildren<MeshRenderer>(true) != null)
                    {
                        pillDonor = go;
                        break;
                    }
                }
                if (pillDonor != null) break;
            }
            if (pillDonor == null)
            {
                Logger.LogError("[PillMod] Не удалось найти подходящий Item_Object донор.");
                return false;
            }

            Material mutagenPillMat = CreatePillMaterial(pillDonor);

            HandItem donorFoodHand = null;
            // The hand item comes from the first prefab whose hand item is food, a buff or a blink
            // eye, otherwise from the donor itself.
            foreach (GameObject go in combinedAssets.itemPrefabs)
            {
                if (go == null) continue;
                Item_Object donorIo = go.GetComponent<Item_Object>();
                if (donorIo != null && donorIo.itemData != null && donorIo.itemData.handItemAsset != null)
                {
                    HandItem donorHi = donorIo.itemData.handItemAsset;
                    if (donorHi is HandItem_Food || donorHi is HandItem_Buff || donorHi is HandItem_BlinkEye)
                    {
                        donorFoodHand = donorHi;
                        break;
                    }
                }
            }

            Item_Object pillDonorIo = pillDonor.GetComponent<Item_Object>();
            HandItem baseHand = donorFoodHand != null ? donorFoodHand : (pillDonorIo != null && pillDonorIo.itemData != null ? pillDonorIo.itemData.handItemAsset : null);

            GameObject handTemplateGo;
            if (baseHand != null)
            {
                // The hand template copies the donor hand item, is kept across scenes and stays
                // inactive as a template.
                handTemplateGo = UnityEngine.Object.Instantiate(baseHand.gameObject);
                handTemplateGo.name = "HandItem_MutagenPill";
                handTemplateGo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(handTemplateGo);

                // The donor's hand-item scripts are removed, so the capsule script added below is
                // the only one.
                foreach (HandItem oldHi in handTemplateGo.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(oldHi);

                SpriteRenderer anySr = null;
                SpriteRenderer controlSr = null;

                // Sprites without a sprite controller are hidden and meshes are turned off; the
                // first hidden sprite gives the layer and material for the capsule sprite.
                foreach (SpriteRenderer sr in handTemplateGo.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr.GetComponent<Hand_SpriteController>() != null)
                    {
                        if (controlSr == null) controlSr = sr;
                    }
                    else
                    {
                        if (anySr == null) anySr = sr;
                        sr.enabled = false;
                    }
                }

                foreach (MeshRenderer mr in handTemplateGo.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.enabled = false;
                }

                if (pillHandTexture != null)
                {
                    SpriteRenderer texTarget = (anySr != null) ? anySr : controlSr;
                    GameObject pillSpriteGo = new GameObject("PillSprite");
                    pillSpriteGo.layer = (texTarget != null) ? texTarget.gameObject.layer : handTemplateGo.layer;
                    pillSpriteGo.transform.SetParent(handTemplateGo.transform, false);

                    float targetPillWorldHeight = 0.38f;
                    // Pixels per unit are chosen so the sprite is 0.38 units tall: a 256-pixel
                    // texture gives about 674.
                    float dynamicPPU = pillHandTexture.height / targetPillWorldHeight;

                    Sprite dynamicPillSprite = Sprite.Create(
                        pillHandTexture,
                        new Rect(0f, 0f, pillHandTexture.width, pillHandTexture.height),
                        new Vector2(0.5f, 0.5f),
                        dynamicPPU
                    );

                    SpriteRenderer pillSr = pillSpriteGo.AddComponent<SpriteRenderer>();
                    pillSr.sprite = dynamicPillSprite;
                    if (texTarget != null)
                    {
                        pillSr.sortingLayerID = texTarget.sortingLayerID;
                        // The capsule draws two above the hand's controller sprite, or at -6 when
                        // there is none.
                        pillSr.sortingOrder = (controlSr != null) ? controlSr.sortingOrder + 2 : -6;
                        pillSr.sharedMaterial = texTarget.sharedMaterial;
                        pillSpriteGo.transform.localPosition = new Vector3(0.255f, 0.135f, 0.005f);
                        pillSpriteGo.transform.localRotation = Quaternion.Euler(0f, 0f, -66f);
                    }
                    else
                    {
                        // With no donor sprite to copy, a default sprite material is used.
                        pillSr.material = new Material(Shader.Find("Sprites/Default"));
                    }
                }
            }
            else
            {
                // Without any donor hand item an empty template with view sway is used.
                handTemplateGo = new GameObject("HandItem_MutagenPill");
                handTemplateGo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(handTemplateGo);
                handTemplateGo.AddComponent<ViewSway>();
            }

            if (handTemplateGo.GetComponent<ViewSway>() == null) handTemplateGo.AddComponent<ViewSway>();

            // The capsule script gets empty lists and neutral flags in place of anything the donor
            // had.
            PillHandItem pillHand = handTemplateGo.AddComponent<PillHandItem>();
            pillHand.anim = handTemplateGo.GetComponentInChildren<Animator>(true);
            pillHand.canUseWhileHanging = true;
            pillHand.canUseInCutscene = false;
            pillHand.useSprintViewSway = false;
            pillHand.useAimCircle = false;
            pillHand.allowSprintAnimations = false;
            pillHand.firstGrabFlag = "";
            pillHand.useStats = new List<string>();
            pillHand.interactionModules = new List<Item_InteractionModule>();
            pillHand.itemCosmetics = new List<Cosmetic_Item>();
            pillHandTemplate = pillHand;

            // The world template is a copy of the donor prefab with its looks and collision
            // replaced.
            GameObject worldTemplateGo = UnityEngine.Object.Instantiate(pillDonor);
            worldTemplateGo.name = PillPrefabName;
            worldTemplateGo.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(worldTemplateGo);

            int targetLayer = worldTemplateGo.layer;

            foreach (MeshRenderer mr in worldTemplateGo.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.enabled = false;
            }
            foreach (SkinnedMeshRenderer smr in worldTemplateGo.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.enabled = false;
            }

            // The donor's colliders are removed at once; a box fitted to the capsule is added
            // below.
            foreach (Collider col in worldTemplateGo.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }

            // The capsule is a light dynamic body using gravity.
            Rigidbody rb = worldTemplateGo.GetComponent<Rigidbody>();
            if (rb == null) rb = worldTemplateGo.AddComponent<Rigidbody>();
            rb.useGravity = true;
            rb.isKinematic = false;
            rb.mass = 0.25f;
            rb.linearDamping = 0.30f;
            rb.angularDamping = 0.60f;

            float finalScale = 0.038f;
            GameObject visualObj = null;

            // The loaded mesh is scaled by 0.038; without it a primitive capsule is turned on its
            // side.
            if (pillMesh != null)
            {
                visualObj = new GameObject("PillVisual");
                visualObj.AddComponent<MeshFilter>().sharedMesh = pillMesh;
                visualObj.AddComponent<MeshRenderer>().material = mutagenPillMat;
                visualObj.layer = targetLayer;
                visualObj.transform.SetParent(worldTemplateGo.transform, false);
                visualObj.transform.localPosition = Vector3.zero;
                visualObj.transform.localRotation = Quaternion.identity;
                visualObj.transform.localScale = new Vector3(finalScale, finalScale, finalScale);
            }
            else
            {
                visualObj = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                visualObj.name = "PillVisual";
                UnityEngine.Object.DestroyImmediate(visualObj.GetComponent<Collider>());
                visualObj.layer = targetLayer;
                visualObj.transform.SetParent(worldTemplateGo.transform, false);
                visualObj.transform.localPosition = Vector3.zero;
                visualObj.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                visualObj.transform.localScale = new Vector3(0.09f, 0.11f, 0.09f);
                visualObj.GetComponent<MeshRenderer>().material = mutagenPillMat;
            }

            MeshRenderer visMr = visualObj.GetComponent<MeshRenderer>();

            UT_Highlight hl = worldTemplateGo.GetComponentInChildren<UT_Highlight>(true);
            // The highlight points at the capsule's renderer, since the donor's renderers are off.
            if (hl != null) hl.meshRenderer = visMr;

            UT_HoverInfo hi = worldTemplateGo.GetComponentInChildren<UT_HoverInfo>(true);
            if (hi != null)
            {
                hi.infoText = "Something Capsule";
            }

            BoxCollider bc = worldTemplateGo.AddComponent<BoxCollider>();
            if (pillMesh != null)
            {
                // The box is the mesh bounds scaled and grown by 20%, but at least 0.14 × 0.14 ×
                // 0.24.
                bc.center = pillMesh.bounds.center * finalScale;
                Vector3 sz = (pillMesh.bounds.size * finalScale) * 1.20f;
                bc.size = new Vector3(Mathf.Max(sz.x, 0.14f), Mathf.Max(sz.y, 0.14f), Mathf.Max(sz.z, 0.24f));
            }
            else
            {
                bc.center = Vector3.zero;
                bc.size = new Vector3(0.24f, 0.14f, 0.14f);
            }

            ObjectTagger tagger = worldTemplateGo.GetComponent<ObjectTagger>();
            if (tagger == null) tagger = worldTemplateGo.AddComponent<ObjectTagger>();
            // Tags are added only when missing, so they are never duplicated.
            if (tagger.tags == null) tagger.tags = new List<string>();
            if (!tagger.HasTag("Item")) tagger.AddTag("Item");
            if (!tagger.HasTag("Pickupable")) tagger.AddTag("Pickupable");

            UT_HoverCursor hoverCur = worldTemplateGo.GetComponent<UT_HoverCursor>();
            // A hover cursor with no cursor set is removed.
            if (hoverCur != null && hoverCur.GetCursor() == null)
            {
                UnityEngine.Object.DestroyImmediate(hoverCur);
            }

            CL_Prop cp = worldTemplateGo.GetComponent<CL_Prop>();
            if (cp != null)
            {
                cp.canInteract = true;
                // The prop's private collider list is pointed at the new box.
                FieldInfo propColliders = AccessTools.Field(typeof(CL_Prop), "colliders");
                if (propColliders != null)
                {
                    propColliders.SetValue(cp, new List<Collider> { bc });
                }
            }

            Logger.LogInfo($"[PillMod] Pill collider & hover setup: donor={pillDonor.name}, clickable={worldTemplateGo.GetComponent<Clickable>() != null}, tags=[{string.Join(",", tagger.tags)}], bcSize={bc.size}");

            Item_Object io = worldTemplateGo.GetComponent<Item_Object>();
            // The donor's item events are replaced with empty events, and two are cleared.
            io.pickupEvent = new UnityEvent();
            io.onPlaceInInventory = new UnityEvent();
            io.onPlaceInWorld = new UnityEvent();
            io.onDrop = new UnityEvent();
            io.onPickup = null;
            io.onFirstPickup = null;

            // The item data is rewritten to describe the capsule and to use the capsule hand
            // template.
            Item logicItem = io.itemData;
            logicItem.itemName = "Something Capsule";
            logicItem.prefabName = PillPrefabName;
            logicItem.itemTag = "mutagen_pill";
            logicItem.itemTags = new List<string> { "mutagen_pill", "food", "pill" };
            logicItem.cosmeticMesh = false;
            logicItem.itemAsset = io;
            logicItem.handItemAsset = pillHandTemplate;
            logicItem.inventoryScale = 1.15f;
            logicItem.lockboxScale = 1.15f;
            logicItem.itemWeight = 0.15f;
            logicItem.pocketable = true;
            logicItem.pouchable = true;
            logicItem.used = false;
            logicItem.data = new List<string>();
            logicItem.dataModules = new List<Item_Data>();
            logicItem.executionModules = new List<ItemExecutionModule>();

            io.canPickup = true;

            pillItemTemplate = io;

            WKAssetDatabase baseAssets = CL_AssetManager.GetBaseAssetDatabase();
            // The world template is added to both item prefab lists when missing.
            if (baseAssets != null && baseAssets.itemPrefabs != null && !baseAssets.itemPrefabs.Contains(worldTemplateGo))
            {
                baseAssets.itemPrefabs.Add(worldTemplateGo);
            }
            if (!combinedAssets.itemPrefabs.Contains(worldTemplateGo))
            {
                combinedAssets.itemPrefabs.Add(worldTemplateGo);
            }

            Logger.LogInfo($"[PillMod] Нативный предмет {PillPrefabName} создан (донор: {pillDonor.name}, слой: {targetLayer})");
            return true;
        }

        private Material CreatePillMaterial(GameObject donorPrefab)
        {
            // The material copies the donor's first mesh material with the capsule texture and a
            // white tint.
            if (donorPrefab != null)
            {
                MeshRenderer dr = donorPrefab.GetComponentInChildren<MeshRenderer>(true);
                if (dr != null && dr.sharedMaterial != null)
                {
                    Material customMat = new Material(dr.sharedMaterial);
                    customMat.mainTexture = pillWorldTexture;
                    if (customMat.HasProperty("_Color")) customMat.color = Color.white;
                    return customMat;
                }
            }

            // Without a donor material, a Standard shader material is used.
            Shader fallbackShader = Shader.Find("Standard");
            return new Material(fallbackShader) { mainTexture = pillWorldTexture, color = Color.white };
        }

        public bool SpawnPillInWorld()
        {
            // Spawns a capsule 1.2 m in front of the camera; a second call in the same frame
            // reports success without spawning.
            if (Camera.main == null) return false;
            if (lastSummonFrame == Time.frameCount) return true;
            lastSummonFrame = Time.frameCount;

            Vector3 spawnPos = Camera.main.transform.position + Camera.main.transform.forward * 1.2f;
            return SpawnPillAt(spawnPos);
        }

        public bool SpawnPillAt(Vector3 spawnPos)
        {
            // Nothing spawns until the templates exist.
            if (!EnsurePillTemplates()) return false;

            // The template is inactive, so the copy is turned on after it is placed with a random
            // heading.
            GameObject instance = UnityEngine.Object.Instantiate(pillItemTemplate.gameObject, spawnPos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            instance.name = PillPrefabName;
            instance.SetActive(true);

            Item_Object instIo = instance.GetComponent<Item_Object>();
            if (instIo != null) instIo.canPickup = true;

            Rigidbody rb = instance.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Velocities are zeroed so the capsule starts at rest.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            return true;
        }

        private byte[] LoadAssetBytes(string fileName)
        {
            // Reads a file's bytes from the plugin's embedded resources, first by exact name, then
            // by a resource name ending in the file name.
            Assembly asm = Assembly.GetExecutingAssembly();
            Stream s = asm.GetManifestResourceStream(fileName);

            if (s == null)
            {
                string[] allResNames = asm.GetManifestResourceNames();
                for (int i = 0; i < allResNames.Length; i++)
                {
                    if (allResNames[i].EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        s = asm.GetManifestResourceStream(allResNames[i]);
                        break;
                    }
                }
            }

            if (s != null)
            {
                using (s)
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }

            // With no matching resource it reads the file from the plugins folder, and returns
            // null when neither exists.
            string localPath = Path.Combine(Paths.PluginPath, fileName);
            if (File.Exists(localPath))
            {
                return File.ReadAllBytes(localPath);
            }

            return null;
        }

        private Texture2D LoadCustomTexture(string fileName, bool mipmap)
        {
            // Null is returned for missing data or bytes that do not decode as an image.
            byte[] data = LoadAssetBytes(fileName);
            if (data == null || data.Length == 0) return null;

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmap);
            if (ImageConversion.LoadImage(tex, data))
            {
                // Mipmapped textures get bilinear filtering and repeat; the others get point
                // filtering and clamp.
                tex.filterMode = mipmap ? FilterMode.Bilinear : FilterMode.Point;
                tex.wrapMode = mipmap ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                return tex;
            }
            return null;
        }

        private Mesh LoadObjMesh(string fileName)
        {
            // Parses a simple OBJ file into a centred mesh, returning null on missing data or any
            // parse error.
            byte[] objBytes = LoadAssetBytes(fileName);
            if (objBytes == null || objBytes.Length == 0) return null;

            try
            {
                List<Vector3> rawVerts = new List<Vector3>();
                List<Vector2> rawUvs = new List<Vector2>();
                List<Vector3> rawNormals = new List<Vector3>();
                List<Vector3> finalVerts = new List<Vector3>();
                List<Vector3> finalNormals = new List<Vector3>();
                List<Vector2> finalUvs = new List<Vector2>();
                List<int> tris = new List<int>();
                Dictionary<string, int> cache = new Dictionary<string, int>();
                CultureInfo inv = CultureInfo.InvariantCulture;

                List<string> lines = new List<string>();
                using (MemoryStream stream = new MemoryStream(objBytes))
                using (StreamReader rdr = new StreamReader(stream))
                {
                    string ln;
                    while ((ln = rdr.ReadLine()) != null) lines.Add(ln);
                }

                foreach (string rawLine in lines)
                {
                    string trim = rawLine.Trim();
                    if (trim.Length == 0 || trim[0] == '#') continue;

                    // Lines are split on spaces, and each line starts with its record type: v, vt,
                    // vn or f.
                    string[] p = trim.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;

                    if (p[0] == "v" && p.Length >= 4)
                    {
                        float vx = float.Parse(p[1], inv), vy = float.Parse(p[2], inv), vz = float.Parse(p[3], inv);
                        // X is negated for both positions and normals, which mirrors the model.
                        rawVerts.Add(new Vector3(-vx, vy, vz));
                    }
                    else if (p[0] == "vt" && p.Length >= 3)
                    {
                        float tx = float.Parse(p[1], inv), ty = float.Parse(p[2], inv);
                        rawUvs.Add(new Vector2(tx, ty));
                    }
                    else if (p[0] == "vn" && p.Length >= 4)
                    {
                        float nx = float.Parse(p[1], inv), ny = float.Parse(p[2], inv), nz = float.Parse(p[3], inv);
                        rawNormals.Add(new Vector3(-nx, ny, nz));
                    }
                    else if (p[0] == "f" && p.Length >= 4)
                    {
                        int[] poly = new int[p.Length - 1];
                        for (int i = 1; i < p.Length; i++)
                        {
                            // Each distinct face corner token, such as "3/5/2", becomes one mesh
                            // vertex, and a repeated token reuses it.
                            string cacheKey = p[i];
                            if (!cache.TryGetValue(cacheKey, out int existingIndex))
                            {
                                string[] attr = cacheKey.Split('/');
                                // OBJ indices start at 1, so one is subtracted.
                                int vIdx = int.Parse(attr[0], inv) - 1;
                                int uIdx = (attr.Length > 1 && attr[1].Length > 0) ? int.Parse(attr[1], inv) - 1 : -1;
                                int nIdx = (attr.Length > 2 && attr[2].Length > 0) ? int.Parse(attr[2], inv) - 1 : -1;

                                existingIndex = finalVerts.Count;
                                finalVerts.Add(rawVerts[vIdx]);
                                // A missing texture coordinate becomes zero and a missing normal
                                // points up.
                                finalUvs.Add((uIdx >= 0 && uIdx < rawUvs.Count) ? rawUvs[uIdx] : Vector2.zero);
                                finalNormals.Add((nIdx >= 0 && nIdx < rawNormals.Count) ? rawNormals[nIdx] : Vector3.up);
                                cache[cacheKey] = existingIndex;
                            }
                            poly[i - 1] = existingIndex;
                        }

                        // Polygons are split into fans around their first corner in reversed
                        // order, to keep faces outward after the mirror: a quad 0,1,2,3 gives
                        // (0,2,1) and (0,3,2).
                        for (int i = 1; i < poly.Length - 1; i++)
                        {
                            tris.Add(poly[0]);
                            tris.Add(poly[i + 1]);
                            tris.Add(poly[i]);
                        }
                    }
                }

                // The mesh is moved so the centre of its bounding box is at the origin.
                if (finalVerts.Count > 0)
                {
                    Vector3 minV = finalVerts[0], maxV = finalVerts[0];
                    for (int j = 1; j < finalVerts.Count; j++)
                    {
                        minV = Vector3.Min(minV, finalVerts[j]);
                        maxV = Vector3.Max(maxV, finalVerts[j]);
                    }
                    Vector3 centerV = (minV + maxV) * 0.5f;
                    for (int k = 0; k < finalVerts.Count; k++)
                    {
                        finalVerts[k] -= centerV;
                    }
                }

                Mesh msh = new Mesh();
                msh.name = "CapsulePillMesh";
                msh.vertices = finalVerts.ToArray();
                msh.uv = finalUvs.ToArray();
                msh.normals = finalNormals.ToArray();
                msh.triangles = tris.ToArray();
                msh.RecalculateBounds();
                return msh;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[PillMod] Ошибка загрузки OBJ ({fileName}): {ex.Message}");
                return null;
            }
        }

        private Texture2D CreatePillWorldTexture()
        {
            // A 32×64 fallback texture: rows above 32 are red and the rest off-white.
            int w = 32, h = 64;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (int y = 0; y < h; y++)
            {
                Color c = y > 32 ? new Color(0.85f, 0.12f, 0.12f, 1f) : new Color(0.92f, 0.92f, 0.88f, 1f);
                for (int x = 0; x < w; x++) tex.SetPixel(x, y, c);
            }
            tex.filterMode = FilterMode.Point;
            tex.Apply();
            return tex;
        }

        private Texture2D CreatePillHandSpriteTexture()
        {
            // The fallback hand texture is 64×64 and fully transparent.
            int s = 64;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                    tex.SetPixel(x, y, Color.clear);
            tex.Apply();
            return tex;
        }

        private AudioClip CreateSwallowSound()
        {
            // A 0.25-second swallow of 11025 samples at 44.1 kHz rising from 260 to 520 Hz.
            int sampleRate = 44100;
            int samples = (int)(sampleRate * 0.25f);
            float[] data = new float[samples];

            float phase = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                float targetFreq = Mathf.Lerp(260f, 520f, t / 0.25f);
                // Summing the phase per sample keeps the rising tone smooth.
                phase += 2f * Mathf.PI * targetFreq / sampleRate;

                // A half-sine swell times a decay shapes the sound.
                float env = Mathf.Sin((t / 0.25f) * Mathf.PI) * Mathf.Exp(-t * 5f);
                data[i] = Mathf.Sin(phase) * env * 0.6f;
            }

            AudioClip clip = AudioClip.Create("PillSwallow", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private AudioClip CreateChokeGrabSound()
        {
            int sampleRate = 44100;
            // A 0.45-second falling tone from 115 to 55 Hz mixed with smoothed noise.
            int samples = (int)(sampleRate * 0.45f);
            float[] data = new float[samples];

            float phase = 0f;
            float noise = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                float normT = t / 0.45f;
                float currentFreq = Mathf.Lerp(115f, 55f, normT);
                phase += 2f * Mathf.PI * currentFreq / sampleRate;

                // Each sample moves a tenth of the way toward new random noise, which softens it.
                noise = Mathf.Lerp(noise, (Random.value * 2f - 1f), 0.1f);

                float env = Mathf.Sin(Mathf.Clamp01(normT) * Mathf.PI) * Mathf.Exp(-t * 2.5f);
                data[i] = Mathf.Clamp((Mathf.Sin(phase) * 0.65f + noise * 0.55f) * env, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("ThirdHandChoke", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private AudioClip CreateStruggleHitSound()
        {
            int sampleRate = 44100;
            // A 0.1-second click of noise and a sine, with a decay that falls to about 0.015 by
            // the end.
            int samples = (int)(sampleRate * 0.10f);
            float[] data = new float[samples];

            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                float env = Mathf.Exp(-t * 42f);
                float wave = (Mathf.Sin(1193.8f * t) * 0.5f) + ((Random.value * 2f - 1f) * 0.7f);
                data[i] = Mathf.Clamp(wave * env, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("ThirdHandStruggle", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private AudioClip CreateMutateSound()
        {
            int sampleRate = 44100;
            // A 1.1-second clip mixing two rising tones with smoothed noise under a swelling,
            // decaying envelope.
            int samples = (int)(sampleRate * 1.1f);
            float[] data = new float[samples];

            float phase1 = 0f;
            float phase2 = 0f;

            float smoothNoise = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                float normT = t / 1.1f;

                float currentFreq1 = Mathf.Lerp(75f, 190f, normT);
                // The second tone rises along the square of time, so it climbs faster near the
                // end.
                float currentFreq2 = Mathf.Lerp(140f, 340f, normT * normT);
                phase1 += 2f * Mathf.PI * currentFreq1 / sampleRate;
                phase2 += 2f * Mathf.PI * currentFreq2 / sampleRate;

                float rawNoise = Random.value * 2f - 1f;
                smoothNoise = Mathf.Lerp(smoothNoise, rawNoise, 0.12f);

                float env = Mathf.Sin(Mathf.Clamp01(normT) * Mathf.PI) * Mathf.Exp(-t * 1.3f);

                float voice = Mathf.Sin(phase1) * 0.5f + Mathf.Sin(phase2) * 0.3f + smoothNoise * 0.6f;

                data[i] = Mathf.Clamp(voice * env * 0.85f, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("ThirdHandMutate", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
