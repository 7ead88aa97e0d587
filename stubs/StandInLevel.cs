// Stand-in for the game's persistent objects and its scenes (the menu and the level), built in code; the art is blank.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A settings row's rebinding component; the plugin finds it by its type name.</summary>
public class RebindActionUI : MonoBehaviour
{
}

public static class StandInLevel
{
    private static readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();
    private static GameObject donor;

    /// <summary>The game's objects that live across loads: console, game manager, UI manager, cosmetic manager.</summary>
    public static void CreatePersistentObjects()
    {
        Kept("CommandConsole").AddComponent<CommandConsole>();
        Kept("GameManager").AddComponent<CL_GameManager>();

        GameObject ui = Kept("UIManager");
        ui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        CL_UIManager uiManager = ui.AddComponent<CL_UIManager>();
        uiManager.interactImages = new[] { UiImage(ui, "InteractImage_L", "UI_Interact", -60f), UiImage(ui, "InteractImage_R", "UI_Interact", 60f) };
        uiManager.interactOverlays = new[] { UiImage(ui, "InteractOverlay_L", "UI_InteractOverlay", -60f), UiImage(ui, "InteractOverlay_R", "UI_InteractOverlay", 60f) };
        uiManager.vignettes.Add(new CL_UIManager.Vignette { name = "hurt", image = UiImage(ui, "Vignette_Hurt", "HurtVignette", 0f) });
        uiManager.vignettes.Add(new CL_UIManager.Vignette { name = "blood", image = UiImage(ui, "Vignette_Blood", "BloodiedVignette", 0f) });

        Cosmetic_HandItem gloves = new Cosmetic_HandItem { cosmeticName = "Gloves", tint = new Color(1f, 0.9f, 0.8f, 1f) };
        foreach (string pose in new[] { "HND_B1A1", "HND_B1A2", "HND_B1A3" }) gloves.AddSwap(pose, Art("HND_GLV_" + pose.Substring(4)), 1);
        Kept("CosmeticManager").AddComponent<CL_CosmeticManager>().handCosmetics = new[] { new Cosmetic_HandItem { cosmeticName = "Bare" }, gloves };
    }

    /// <summary>Called by SceneManager.LoadScene after a Single load's clean-up.</summary>
    public static void Build(string sceneName)
    {
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.SetPauseMenu(null);
        // Any scene name containing "Menu" gives the menu, and every other name gives the same
        // small level. No name is rejected, whereas Unity's SceneManager.LoadScene reports an
        // error for a scene that is not in the build.
        if (sceneName.Contains("Menu"))
        {
            CL_AssetManager.SetDatabases(null, null);
            // The menu scene is only an empty object named MainMenu, with no components. The asset
            // databases are given null before it is made.
            new GameObject("MainMenu");
            return;
        }

        // The level holds only this floor, the player, one handhold, four machines and a hidden
        // pause menu. The floor's top face sits at y = 0 (centre −0.5, height 1), where the
        // machines stand.
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(20f, 1f, 20f);

        // The player is built inactive, so its parts are wired before Awake runs; it updates before its hands.
        GameObject playerObj = new GameObject("Player");
        playerObj.SetActive(false);
        ENT_Player player = playerObj.AddComponent<ENT_Player>();
        Inventory inventory = playerObj.AddComponent<Inventory>();
        GameObject camObj = Child(playerObj.transform, "Main Camera", new Vector3(0f, 1.6f, 0f));
        player.cam = camObj.AddComponent<Camera>();
        Transform handRoot = Child(camObj.transform, "HandRoot", new Vector3(0f, -0.3f, 0.5f)).transform;
        player.hands = new[] { MakeHand(handRoot, 0, "Hand-Left", -0.35f), MakeHand(handRoot, 1, "Hand-Right", 0.35f) };
        inventory.itemHands = new[]
        {
            new Inventory.ItemHand { handInventoryRoot = Child(camObj.transform, "HandInventoryRoot_L", new Vector3(-0.3f, -0.25f, 0.45f)).transform, handModel = player.hands[0].handModel.GetComponent<ViewSway>() },
            new Inventory.ItemHand { handInventoryRoot = Child(camObj.transform, "HandInventoryRoot_R", new Vector3(0.3f, -0.25f, 0.45f)).transform, handModel = player.hands[1].handModel.GetComponent<ViewSway>() }
        };
        Inventory.Pouch pouch = new Inventory.Pouch();
        for (int i = 0; i < 2; i++) pouch.pouchItems.Add(Object.Instantiate(Donor()).GetComponent<Item_Object>().itemData);
        inventory.pouches.Add(pouch);
        playerObj.SetActive(true);

        new GameObject("Handhold").AddComponent<CL_Handhold>().transform.position = new Vector3(0.4f, 2.1f, 1.2f);

        // Each database holds just the one beans donor prefab, and the combined one copies the
        // base list, so any item looked up by prefab resolves to the beans or to nothing.
        WKAssetDatabase baseDb = new WKAssetDatabase { name = "BaseAssetDatabase" };
        baseDb.itemPrefabs.Add(Donor());
        WKAssetDatabase combinedDb = new WKAssetDatabase { name = "CombinedAssetDatabase" };
        combinedDb.itemPrefabs.AddRange(baseDb.itemPrefabs);
        CL_AssetManager.SetDatabases(baseDb, combinedDb);

        // The machines stand on the floor in front of the player, facing it; their capsules land just out of reach.
        GameObject perk = Machine("PerkTerminal", -1.5f);
        GameObject os = Child(perk.transform, "OS", Vector3.zero);
        os.SetActive(false);
        OS_Manager osManager = os.AddComponent<OS_Manager>();
        osManager.apps.Add(new OS_Manager.Application { id = "app_perks" });
        OS_Computer_Interface terminal = perk.AddComponent<OS_Computer_Interface>();
        terminal.managerPrefab = osManager;
        terminal.playerPosition = Child(perk.transform, "PlayerPosition", new Vector3(0f, 0f, 1f)).transform;

        GameObject vending = Machine("VendingMachine", -0.5f);
        vending.AddComponent<ENV_VendingMachine>().spawnSpot = Child(vending.transform, "SpawnSpot", new Vector3(0f, 1f, 0.4f)).transform;

        GameObject roach = Machine("RoachTrader", 0.5f);
        BoxCollider zone = Child(roach.transform, "InputZone", new Vector3(0f, 0.5f, 0.6f)).AddComponent<BoxCollider>();
        zone.isTrigger = true;
        zone.size = new Vector3(0.6f, 0.6f, 0.4f);
        roach.AddComponent<ENV_RoachTrader>().barterer = new ENV_Barterer { buyItemLocator = Child(roach.transform, "BuyItemLocator", new Vector3(0f, 0.8f, 0.3f)).transform, inputZone = zone };

        // The ration vendor gets only its component, with no spawn spot, input zone or other child
        // objects.
        Machine("RationVendor", 1.5f).AddComponent<ENV_RationVendor>();

        // The pause menu: the settings tab group with a keyboard tab (rows of bindings) and a controller tab.
        GameObject menu = new GameObject("PauseMenu");
        menu.SetActive(false);
        menu.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        UI_TabGroup tabGroup = menu.AddComponent<UI_TabGroup>();
        Transform tabButtons = Child(menu.transform, "TabButtons", Vector3.zero).transform;
        Transform panels = Child(menu.transform, "Panels", Vector3.zero).transform;
        UI_TabGroup.Tab keyboard = MakeTab(tabButtons, panels, "keyboard", "KEYBOARD");
        tabGroup.tabs.Add(keyboard);
        tabGroup.tabs.Add(MakeTab(tabButtons, panels, "controller", "CONTROLLER"));
        GameObject content = Child(keyboard.tabObject.transform, "Content", Vector3.zero);
        content.AddComponent<VerticalLayoutGroup>();
        // The keyboard tab gets just these two rows, and the controller tab's panel stays empty.
        MakeRow(content.transform, "JUMP", "SPACE");
        MakeRow(content.transform, "SPRINT", "L-SHIFT");
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.SetPauseMenu(menu);
    }

    private static ENT_Player.Hand MakeHand(Transform handRoot, int id, string fireButton, float x)
    {
        string side = id == 0 ? "L" : "R";
        GameObject parent = Child(handRoot, "HandParent_" + side, new Vector3(x, 0f, 0f));
        GameObject model = Child(parent.transform, "HandModel_" + side, Vector3.zero);
        model.AddComponent<ViewSway>();
        model.AddComponent<Hand_Base>();

        Material stamina = new Material(Shader.Find("Hands/Stamina")) { name = "HandStamina_" + side };
        stamina.SetFloat("_StaminaAmount", 0f);
        stamina.SetColor("_StaminaColor", new Color(1f, 0.2f, 0.1f, 1f));
        stamina.SetColor("_StaminaOutlineColor", new Color(0.6f, 0f, 0f, 1f));
        stamina.SetColor("_OutlineMaskColor", Color.black);
        SpriteRenderer baseSprite = Child(model.transform, "HandSprite", Vector3.zero).AddComponent<SpriteRenderer>();
        SpriteRenderer foreground = Child(model.transform, "HandForeground", new Vector3(0f, 0f, -0.01f)).AddComponent<SpriteRenderer>();
        baseSprite.sharedMaterial = stamina;
        foreground.sharedMaterial = stamina;
        baseSprite.sortingOrder = 10;
        foreground.sortingOrder = 11;
        baseSprite.sprite = Art("HND_B1A1");

        CL_UIManager ui = CL_UIManager.instance;
        return new ENT_Player.Hand
        {
            id = id,
            handSprite = baseSprite,
            handForegroundSprite = foreground,
            handModel = model.transform,
            handPoses = new List<ENT_Player.Hand.HandPoses>
            {
                new ENT_Player.Hand.HandPoses { name = "normal", sprite = Art("HND_B1A1"), foreground = Art("HND_Sleeve") },
                new ENT_Player.Hand.HandPoses { name = "open", sprite = Art("HND_B1A2"), foreground = Art("HND_Sleeve") },
                new ENT_Player.Hand.HandPoses { name = "grip", sprite = Art("HND_B1A3"), foreground = Art("HND_Sleeve") }
            },
            fireButton = fireButton,
            throwButton = fireButton + "-Throw",
            uiInteract = ui != null ? ui.interactImages[id] : null,
            uiInteractOverlay = ui != null ? ui.interactOverlays[id] : null
        };
    }

    /// <summary>The donor item prefab, made once and kept out of the scenes: a can of beans with its held object.</summary>
    private static GameObject Donor()
    {
        if (donor != null) return donor;
        GameObject held = Kept("HandItem_Food_Beans");
        held.SetActive(false);
        HandItem_Food food = held.AddComponent<HandItem_Food>();
        GameObject handSprite = Child(held.transform, "HandSprite", Vector3.zero);
        handSprite.AddComponent<SpriteRenderer>().sprite = Art("HND_Hold");
        handSprite.AddComponent<Hand_SpriteController>();
        Child(held.transform, "BeansSprite", new Vector3(0.1f, 0.1f, 0f)).AddComponent<SpriteRenderer>().sprite = Art("ITM_Beans");

        donor = Kept("Item_Food_Beans");
        donor.SetActive(false);
        Item_Object world = donor.AddComponent<Item_Object>();
        world.itemData = new Item { itemName = "Beans", prefabName = "Item_Food_Beans", itemTag = "food", itemTags = new List<string> { "food" }, itemAsset = world, handItemAsset = food };
        donor.AddComponent<Clickable>();
        donor.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "BeansCan" };
        Material can = new Material(Shader.Find("Standard")) { name = "BeansCan" };
        can.color = new Color(0.7f, 0.5f, 0.3f, 1f);
        donor.AddComponent<MeshRenderer>().sharedMaterial = can;
        donor.AddComponent<Rigidbody>();
        return donor;
    }

    private static UI_TabGroup.Tab MakeTab(Transform tabButtons, Transform panels, string name, string label)
    {
        GameObject buttonObj = Child(tabButtons, "Tab_" + name, Vector3.zero);
        Button button = buttonObj.AddComponent<Button>();
        button.targetGraphic = buttonObj.AddComponent<Image>();
        TMP_Text text = Text(buttonObj.transform, "Text", label);
        GameObject panel = Child(panels, "Panel_" + name, Vector3.zero);
        return new UI_TabGroup.Tab { name = name, button = button, tabObject = panel, firstSelect = button, buttonText = text };
    }

    private static void MakeRow(Transform content, string title, string value)
    {
        GameObject row = Child(content, "Row_" + title, Vector3.zero);
        Text(row.transform, "Title", title);
        GameObject valueButton = Child(row.transform, "ValueButton", Vector3.zero);
        valueButton.AddComponent<Button>().targetGraphic = valueButton.AddComponent<Image>();
        Text(valueButton.transform, "Value", value);
        row.AddComponent<RebindActionUI>();
    }

    private static TMP_Text Text(Transform parent, string name, string text)
    {
        TMP_Text t = Child(parent, name, Vector3.zero).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    private static Image UiImage(GameObject parent, string name, string spriteName, float x)
    {
        Image image = Child(parent.transform, name, Vector3.zero).AddComponent<Image>();
        image.sprite = Art(spriteName);
        image.enabled = false;
        image.color = new Color(1f, 1f, 1f, 0f);
        image.rectTransform.anchoredPosition = new Vector2(x, -40f);
        return image;
    }

    private static GameObject Machine(string name, float x)
    {
        GameObject go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, 4f);
        go.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        return go;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject Kept(string name)
    {
        GameObject go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>A blank sprite of a few pixels (16 × 16), its texture named alike; made once per name.
    /// Vignettes are reddish, other art is a light grey.</summary>
    private static Sprite Art(string name)
    {
        Sprite sprite;
        if (art.TryGetValue(name, out sprite) && sprite != null) return sprite;
        Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name };
        Color fill = name.Contains("Vignette") ? new Color(0.6f, 0.05f, 0.05f, 0.9f) : new Color(0.85f, 0.8f, 0.75f, 1f);
        Color[] pixels = new Color[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        tex.SetPixels(pixels);
        tex.Apply();
        sprite = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        art[name] = sprite;
        return sprite;
    }
}
