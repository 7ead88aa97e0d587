// Stand-in for the host game's player, hands, hand sway and input (global namespace): the members the plugin calls, plain behaviour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ENT_Player : MonoBehaviour
{
    public class Hand
    {
        public class HandPoses
        {
            public string name;
            public Sprite sprite;
            public Sprite foreground;
        }

        private const float GripStrengthMax = 10f;

        public int id;
        public SpriteRenderer handSprite;
        public SpriteRenderer handForegroundSprite;
        public Transform handModel;
        public List<HandPoses> handPoses = new List<HandPoses>();
        public List<Cosmetic_HandItem> currentCosmetics = new List<Cosmetic_HandItem>();
        public string fireButton;
        public string throwButton;
        public Image uiInteract;
        public Image uiInteractOverlay;
        public float dragMult = 1f;
        public float gripStrength = GripStrengthMax;
        public Hand_Base handBase;
        public Inventory.ItemHand inventoryHand;

        private ENT_Player player;
        private CL_Handhold holding;
        private float waitTimer;
        private bool canInteract = true;

        /// <summary>Binds the hand to the player, its Hand_Base, its inventory hand and its cosmetics.</summary>
        public void Initialize(ENT_Player owner)
        {
            player = owner;
            if (handBase == null && handModel != null) handBase = handModel.GetComponentInChildren<Hand_Base>(true);
            if (handBase != null) handBase.hand = this;
            Inventory inventory = Inventory.instance;
            if (inventoryHand == null && inventory != null && inventory.itemHands != null && id < inventory.itemHands.Length)
            {
                inventoryHand = inventory.itemHands[id];
            }
            if (inventoryHand != null) inventoryHand.hand = this;
            currentCosmetics = new List<Cosmetic_HandItem>();
            Cosmetic_HandItem cosmetic = CL_CosmeticManager.GetCosmeticInHand(id);
            if (cosmetic != null) currentCosmetics.Add(cosmetic);
        }

        public ENT_Player GetPlayer()
        {
            return player;
        }

        public HandItem GetHandItem()
        {
            return inventoryHand != null && inventoryHand.currentItem != null ? inventoryHand.heldItem : null;
        }

        public bool IsHolding()
        {
            return holding != null;
        }

        public bool IsHanging()
        {
            return holding != null;
        }

        public float GetGripStrengthPercent()
        {
            return Mathf.Clamp01(gripStrength / GripStrengthMax);
        }

        public float GetGripStrengthMax()
        {
            return GripStrengthMax;
        }

        public void DamageGripStrength(float amount)
        {
            gripStrength = Mathf.Max(0f, gripStrength - amount);
            if (gripStrength <= 0f) LetGo();
        }

        public void ShakeHand(float amount)
        {
            ViewSway sway = handModel != null ? handModel.GetComponent<ViewSway>() : null;
            if (sway != null) sway.AddShake(amount);
        }

        public void SetHandWait(float seconds)
        {
            waitTimer = seconds;
        }

        public Sprite GetPoseSprite(string poseName)
        {
            HandPoses pose = GetPose(poseName);
            return pose != null ? pose.sprite : null;
        }

        public void SetCanInteract(bool value)
        {
            canInteract = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSprite(Sprite background, Sprite foreground)
        {
            if (handSprite != null) handSprite.sprite = background;
            if (handForegroundSprite != null) handForegroundSprite.sprite = foreground;
        }

        public void SetSortingOrder(int baseOrder, int foregroundOrder)
        {
            if (handSprite != null) handSprite.sortingOrder = baseOrder;
            if (handForegroundSprite != null) handForegroundSprite.sortingOrder = foregroundOrder;
        }

        internal bool CanInteract()
        {
            return canInteract;
        }

        internal HandPoses GetPose(string poseName)
        {
            if (handPoses == null) return null;
            foreach (HandPoses pose in handPoses)
            {
                if (pose != null && pose.name == poseName) return pose;
            }
            return null;
        }

        internal bool Grip(CL_Handhold hold)
        {
            if (hold == null || waitTimer > 0f || gripStrength <= 0f) return false;
            holding = hold;
            return true;
        }

        internal void LetGo()
        {
            holding = null;
        }

        /// <summary>Counts the hand wait down, drains grip while holding on and restores it otherwise.</summary>
        internal void Tick(float dt)
        {
            waitTimer = Mathf.Max(0f, waitTimer - dt);
            if (holding != null)
            {
                DamageGripStrength(dt);
            }
            else
            {
                gripStrength = Mathf.Min(GripStrengthMax, gripStrength + 2f * dt);
            }
            Material mat = handSprite != null ? handSprite.sharedMaterial : null;
            if (mat != null && mat.HasFloat("_StaminaAmount")) mat.SetFloat("_StaminaAmount", 1f - GetGripStrengthPercent());
        }
    }

    private const float Reach = 3f;
    private static ENT_Player current;

    public Hand[] hands;
    public Camera cam;
    public bool dead;
    public float health = 1f;
    public float maxHealth = 1f;

    private CL_Handhold[] grabAnywhereFakeHandholds;
    private Vector3[] grabAnywherePosition = new Vector3[2];
    private Transform[] grabAnywhereHit = new Transform[2];

    public static ENT_Player GetPlayer()
    {
        return current;
    }

    public bool IsHanging()
    {
        if (hands == null) return false;
        foreach (Hand hand in hands)
        {
            if (hand != null && hand.IsHanging()) return true;
        }
        return false;
    }

    public void StopInteraction(int hand, string s, bool b)
    {
        if (hands != null && hand >= 0 && hand < hands.Length && hands[hand] != null) hands[hand].LetGo();
    }

    public void Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return;
        health = Mathf.Max(0f, health - info.amount);
        if (health <= 0f) dead = true;
    }

    private void Awake()
    {
        current = this;
        grabAnywhereFakeHandholds = new CL_Handhold[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject fake = new GameObject("GrabAnywhereFakeHandhold");
            fake.SetActive(false);
            fake.transform.SetParent(transform, false);
            grabAnywhereFakeHandholds[i] = fake.AddComponent<CL_Handhold>();
        }
    }

    private void Start()
    {
        foreach (Hand hand in hands)
        {
            if (hand != null) hand.Initialize(this);
        }
    }

    private void Update()
    {
        if (dead || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) return;
        Actions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Actions()
    {
        StartInteraction(0);
        StartInteraction(1);
        Inventory inventory = Inventory.instance;
        if (InputManager.GetButton("Hand-Swap").Down && inventory != null)
        {
            Item left = inventory.itemHands[0].currentItem;
            Item right = inventory.itemHands[1].currentItem;
            inventory.ClearItemFromHand(left);
            inventory.ClearItemFromHand(right);
            inventory.AddItemToHand(left, 1);
            inventory.AddItemToHand(right, 0);
        }
    }

    /// <summary>Fire down: use the held item, else pick up the nearest item, else grip the nearest handhold.
    /// Fire up lets go; throw down drops the held item in front of the camera.</summary>
    private void StartInteraction(int i)
    {
        if (hands == null || i < 0 || i >= hands.Length || hands[i] == null) return;
        Hand hand = hands[i];
        InputManager.ButtonInput fire = InputManager.GetButton(hand.fireButton);
        HandItem held = hand.GetHandItem();
        if (fire.Down && hand.CanInteract())
        {
            if (held != null)
            {
                held.TryUse();
            }
            else if (!PickUp(i, hand))
            {
                CL_Handhold hold = Nearest(FindObjectsByType<CL_Handhold>(FindObjectsSortMode.None));
                if (hand.Grip(hold) && i < grabAnywhereHit.Length && i < grabAnywherePosition.Length)
                {
                    grabAnywhereHit[i] = hold.transform;
                    grabAnywherePosition[i] = hold.transform.position;
                }
            }
        }
        else if (fire.Up)
        {
            hand.LetGo();
            if (held != null) held.StopUse();
        }
        if (InputManager.GetButton(hand.throwButton).Down && held != null && Inventory.instance != null)
        {
            Transform c = cam.transform;
            Inventory.instance.DropItemFromHand(c.position + c.forward * 0.8f, i, false, true, false);
        }
    }

    private bool PickUp(int i, Hand hand)
    {
        if (Inventory.instance == null || hand.inventoryHand == null || hand.inventoryHand.currentItem != null) return false;
        List<Item_Object> pickable = new List<Item_Object>();
        foreach (Item_Object item in FindObjectsByType<Item_Object>(FindObjectsSortMode.None))
        {
            if (item.canPickup && item.itemData != null) pickable.Add(item);
        }
        Item_Object nearest = Nearest(pickable.ToArray());
        if (nearest == null) return false;
        Inventory.instance.AddItemToHand(nearest.itemData, i);
        return true;
    }

    private T Nearest<T>(T[] found) where T : Component
    {
        T best = null;
        float bestDistance = Reach;
        foreach (T c in found)
        {
            float distance = (c.transform.position - cam.transform.position).magnitude;
            if (distance <= bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (hands == null) return;
        foreach (Hand hand in hands)
        {
            if (hand == null) continue;
            hand.Tick(Time.deltaTime);
            string poseName = hand.IsHolding() ? "grip" : (InputManager.GetButton(hand.fireButton).Pressed ? "open" : "normal");
            Hand.HandPoses pose = hand.GetPose(poseName);
            if (pose != null) hand.SetSprite(pose.sprite, pose.foreground);
        }
    }
}

public class Hand_Base : MonoBehaviour
{
    public ENT_Player.Hand hand;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        ProcessCosmetics();
    }

    /// <summary>Applies the cosmetics' sprite swap to the hand's sprite and tints its renderers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessCosmetics()
    {
        if (hand == null || hand.handSprite == null || hand.currentCosmetics == null) return;
        foreach (Cosmetic_HandItem cosmetic in hand.currentCosmetics)
        {
            if (cosmetic == null) continue;
            Material material;
            Sprite swap = cosmetic.GetSwap(hand.handSprite.sprite, hand.id, out material);
            if (swap != null) hand.handSprite.sprite = swap;
            if (material != null) hand.handSprite.sharedMaterial = material;
            hand.handSprite.color = cosmetic.tint;
            if (hand.handForegroundSprite != null) hand.handForegroundSprite.color = cosmetic.tint;
        }
    }
}

public class ViewSway : MonoBehaviour
{
    private Vector3 initialPosition;
    private float shake;

    public float GetShake()
    {
        return shake;
    }

    internal void AddShake(float amount)
    {
        shake += amount;
    }

    private void Awake()
    {
        initialPosition = transform.localPosition;
    }

    private void Update()
    {
        shake = Mathf.Max(0f, shake - Time.deltaTime * 0.5f);
        transform.localPosition = initialPosition + new Vector3(Random.Range(-shake, shake), Random.Range(-shake, shake), 0f);
    }
}

public static class InputManager
{
    public class ButtonInput
    {
        public string name;
        public bool Pressed { get; private set; }
        public bool Down { get; private set; }
        public bool Up { get; private set; }

        internal void Read(KeyCode key)
        {
            bool bound = key != KeyCode.None;
            Pressed = bound && Input.GetKey(key);
            Down = bound && Input.GetKeyDown(key);
            Up = bound && Input.GetKeyUp(key);
        }
    }

    private static readonly Dictionary<string, ButtonInput> buttons = new Dictionary<string, ButtonInput>();

    /// <summary>One ButtonInput per name, read from its key: "Hand-Left" Mouse0, "Hand-Right" Mouse1,
    /// "Hand-Swap" Mouse2; any other name never fires.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ButtonInput GetButton(string name)
    {
        string key = name ?? "";
        ButtonInput button;
        if (!buttons.TryGetValue(key, out button))
        {
            button = new ButtonInput { name = key };
            buttons[key] = button;
        }
        button.Read(key == "Hand-Left" ? KeyCode.Mouse0 : key == "Hand-Right" ? KeyCode.Mouse1 : key == "Hand-Swap" ? KeyCode.Mouse2 : KeyCode.None);
        return button;
    }
}

public class Damageable
{
    public class DamageInfo
    {
        public float amount;
        public string type;
        public List<string> tags;
        public Vector3 position;
        public Vector3 direction;
        public Vector3 force;
    }
}
