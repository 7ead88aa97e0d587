// Stand-in for the host game's items, held items and inventory (global namespace): the members the plugin calls, plain behaviour.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class Item
{
    public string itemName;
    public string prefabName;
    public string itemTag;
    public List<string> itemTags = new List<string>();
    public bool cosmeticMesh;
    public Item_Object itemAsset;
    public HandItem handItemAsset;
    public float inventoryScale = 1f;
    public float lockboxScale = 1f;
    public float itemWeight;
    public bool pocketable = true;
    public bool pouchable = true;
    public bool used;
    public bool hasBeenDestroyed;
    public List<string> data = new List<string>();
    public List<Item_Data> dataModules = new List<Item_Data>();
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();

    /// <summary>Takes the item out of its hand and pouches and destroys its world and held objects.</summary>
    public void Destroy(bool fromUse)
    {
        hasBeenDestroyed = true;
        Item_Object world = GetDropObject(false);
        Inventory inventory = Inventory.instance;
        if (inventory != null)
        {
            inventory.ClearItemFromHand(this);
            foreach (Inventory.Pouch pouch in inventory.GetAllPouches()) pouch.RemoveItemFromPouch(this);
        }
        if (world != null) Object.Destroy(world.gameObject);
    }

    public bool HasTag(string tag)
    {
        return itemTag == tag || (itemTags != null && itemTags.Contains(tag));
    }

    /// <summary>The item's world object (the live Item_Object holding this item), or null.</summary>
    public Item_Object GetDropObject(bool create)
    {
        foreach (Item_Object world in Resources.FindObjectsOfTypeAll<Item_Object>())
        {
            if (world.itemData == this) return world;
        }
        return null;
    }
}

[System.Serializable]
public class Item_Data
{
}

[System.Serializable]
public class ItemExecutionModule
{
}

[System.Serializable]
public class Item_InteractionModule
{
}

[System.Serializable]
public class Cosmetic_Item
{
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
    public bool canPickup = true;
    public UnityEvent pickupEvent;
    public UnityEvent onPlaceInInventory;
    public UnityEvent onPlaceInWorld;
    public UnityEvent onDrop;
    public UnityEvent onPickup;
    public UnityEvent onFirstPickup;
}

public class HandItem : MonoBehaviour
{
    public Item item;
    public bool active;
    public bool used;
    public bool canUseWhileHanging;
    public Animator anim;
    public bool canUseInCutscene;
    public bool useSprintViewSway;
    public bool useAimCircle;
    public bool allowSprintAnimations;
    public string firstGrabFlag;
    public List<string> useStats = new List<string>();
    public List<Item_InteractionModule> interactionModules = new List<Item_InteractionModule>();
    public List<Cosmetic_Item> itemCosmetics = new List<Cosmetic_Item>();

    protected UnityEvent itemUseEvent = new UnityEvent();
    protected ENT_Player.Hand hand;
    private bool interacting;

    public virtual void Initialize(Item i, ENT_Player.Hand h)
    {
        item = i;
        hand = h;
        active = true;
        used = false;
    }

    public virtual void Use()
    {
        used = true;
        itemUseEvent.Invoke();
    }

    /// <summary>Uses the item while it is active and unused; it counts as interacting until StopUse.</summary>
    public void TryUse()
    {
        if (!active || used) return;
        interacting = true;
        Use();
    }

    public void StopUse()
    {
        interacting = false;
    }

    public bool IsCurrentlyInteracting()
    {
        return interacting;
    }

    /// <summary>Clears this held item from its hand and destroys the held object.</summary>
    protected void RemoveItem()
    {
        if (hand != null && hand.inventoryHand != null && hand.inventoryHand.heldItem == this)
        {
            hand.inventoryHand.Empty();
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

public class HandItem_Food : HandItem
{
}

public class HandItem_Buff : HandItem
{
}

public class HandItem_BlinkEye : HandItem
{
}

public class HandItem_Note : HandItem
{
}

public class Inventory : MonoBehaviour
{
    public class ItemHand
    {
        public Item currentItem;
        public int currentItemNumber = -1;
        public Transform handInventoryRoot;
        public ViewSway handModel;
        public ENT_Player.Hand hand;

        internal HandItem heldItem;

        internal void Empty()
        {
            currentItem = null;
            if (heldItem != null) Destroy(heldItem.gameObject);
            heldItem = null;
        }
    }

    public class Pouch
    {
        public List<Item> pouchItems = new List<Item>();

        public void RemoveItemFromPouch(Item item)
        {
            pouchItems.Remove(item);
        }
    }

    public static Inventory instance;
    private static bool showingInventory;

    public ItemHand[] itemHands;
    public List<Pouch> pouches = new List<Pouch>();

    public static bool IsShowingInventory()
    {
        return showingInventory;
    }

    private void Awake()
    {
        instance = this;
        showingInventory = false;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) showingInventory = !showingInventory;
    }

    public void ClearItemFromHand(Item item)
    {
        if (item == null || itemHands == null) return;
        foreach (ItemHand hand in itemHands)
        {
            if (hand != null && hand.currentItem == item) hand.Empty();
        }
    }

    /// <summary>Puts the item into an empty hand: its world object is put away and its held object is made
    /// under the hand's inventory root (or the hand's model) and initialized.</summary>
    public void AddItemToHand(Item item, int handIndex)
    {
        if (item == null || itemHands == null || handIndex < 0 || handIndex >= itemHands.Length) return;
        ItemHand hand = itemHands[handIndex];
        if (hand == null || hand.currentItem != null) return;
        hand.currentItem = item;
        Item_Object world = item.GetDropObject(false);
        if (world != null) world.gameObject.SetActive(false);
        Transform root = hand.handInventoryRoot != null ? hand.handInventoryRoot : (hand.hand != null ? hand.hand.handModel : null);
        if (item.handItemAsset == null || root == null) return;
        hand.heldItem = Instantiate(item.handItemAsset, root);
        hand.heldItem.gameObject.SetActive(true);
        hand.heldItem.Initialize(item, hand.hand);
    }

    /// <summary>The items in the hands and the pouches (nothing else is equipped in the stand-in).</summary>
    public List<Item> GetItems(bool hands, bool equipped, bool pouched)
    {
        List<Item> items = new List<Item>();
        if (hands && itemHands != null)
        {
            foreach (ItemHand hand in itemHands)
            {
                if (hand != null && hand.currentItem != null) items.Add(hand.currentItem);
            }
        }
        if (pouched)
        {
            foreach (Pouch pouch in pouches) items.AddRange(pouch.pouchItems);
        }
        return items;
    }

    public List<Pouch> GetAllPouches()
    {
        return pouches;
    }

    public void UpdatePouches(bool force)
    {
        foreach (Pouch pouch in pouches) pouch.pouchItems.RemoveAll(i => i == null || i.hasBeenDestroyed);
    }

    public bool DropItemFromHand(Vector3 pos, int hand, bool inventoryOpen, bool flagA, bool flagB)
    {
        if (itemHands == null || hand < 0 || hand >= itemHands.Length || itemHands[hand] == null) return false;
        Item item = itemHands[hand].currentItem;
        if (item == null || item.GetDropObject(false) == null) return false;
        DropItemIntoWorld(item, pos, true);
        return true;
    }

    /// <summary>Takes the item out of hands and pouches and puts its world object, active, at pos.</summary>
    public void DropItemIntoWorld(Item item, Vector3 pos, bool flag)
    {
        if (item == null) return;
        Item_Object world = item.GetDropObject(false);
        ClearItemFromHand(item);
        foreach (Pouch pouch in pouches) pouch.RemoveItemFromPouch(item);
        if (world == null) return;
        world.transform.position = pos;
        world.gameObject.SetActive(true);
    }
}
