// Stand-in for the host game's managers, console, cosmetics, settings tabs, machines and small components
// (global namespace): the members the plugin calls, plain behaviour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool isPaused;

    private GameObject pauseMenu;

    internal void SetPauseMenu(GameObject menu)
    {
        pauseMenu = menu;
        isPaused = false;
        Time.timeScale = 1f;
    }

    private void Awake()
    {
        gMan = this;
    }

    /// <summary>Escape opens and closes the pause menu (the settings object holding the UI_TabGroup).</summary>
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || pauseMenu == null) return;
        isPaused = !isPaused;
        Time.timeScale = isPaused ? 0f : 1f;
        pauseMenu.SetActive(isPaused);
    }
}

public class CL_UIManager : MonoBehaviour
{
    public class Vignette
    {
        public string name;
        public Image image;
        internal float amount;
    }

    public static CL_UIManager instance;
    public Image[] interactImages;
    public Image[] interactOverlays;
    public List<Vignette> vignettes = new List<Vignette>();

    /// <summary>Shows the named vignette at this strength; it then fades out.</summary>
    public void SetVignette(string name, float amount)
    {
        foreach (Vignette v in vignettes)
        {
            if (v != null && v.name == name) v.amount = amount;
        }
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        foreach (Vignette v in vignettes)
        {
            if (v == null || v.image == null) continue;
            v.amount = Mathf.Max(0f, v.amount - Time.deltaTime * 0.5f);
            Color c = v.image.color;
            c.a = v.amount;
            v.image.color = c;
            v.image.enabled = v.amount > 0f;
        }
    }
}

public class CL_CosmeticManager : MonoBehaviour
{
    private static CL_CosmeticManager manager;

    public Cosmetic_HandItem[] handCosmetics = new Cosmetic_HandItem[2];

    /// <summary>The cosmetic worn on main hand i, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Cosmetic_HandItem GetCosmeticInHand(int i)
    {
        if (manager == null || manager.handCosmetics == null || i < 0 || i >= manager.handCosmetics.Length) return null;
        return manager.handCosmetics[i];
    }

    private void Awake()
    {
        manager = this;
    }
}

public class Cosmetic_HandItem
{
    public class SwapSprite
    {
        public List<Sprite> replacementSprites = new List<Sprite>();
        public int hand;
        public Material material;
    }

    public string cosmeticName;
    public Color tint = Color.white;

    // Base sprite name -> its replacements; a replacement sprite -> the base name it stands for.
    private Dictionary<string, List<SwapSprite>> swapDict = new Dictionary<string, List<SwapSprite>>();
    private Dictionary<Sprite, string> spriteNames = new Dictionary<Sprite, string>();

    public void AddSwap(string spriteName, Sprite replacement, int hand)
    {
        List<SwapSprite> swaps;
        if (!swapDict.TryGetValue(spriteName, out swaps))
        {
            swaps = new List<SwapSprite>();
            swapDict[spriteName] = swaps;
        }
        swaps.Add(new SwapSprite { replacementSprites = new List<Sprite> { replacement }, hand = hand });
        spriteNames[replacement] = spriteName;
    }

    /// <summary>The replacement for this sprite: the swap for this hand, else the first one; null if none.</summary>
    internal Sprite GetSwap(Sprite current, int hand, out Material material)
    {
        material = null;
        if (current == null) return null;
        string baseName;
        if (!spriteNames.TryGetValue(current, out baseName)) baseName = current.name;
        List<SwapSprite> swaps;
        if (!swapDict.TryGetValue(baseName, out swaps)) return null;
        SwapSprite best = null;
        foreach (SwapSprite swap in swaps)
        {
            if (swap.replacementSprites.Count == 0) continue;
            if (swap.hand == hand)
            {
                best = swap;
                break;
            }
            if (best == null) best = swap;
        }
        if (best == null) return null;
        material = best.material;
        return best.replacementSprites[0];
    }
}

public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;

    private readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    public static void AddCommand(string name, Action<string[]> command, bool hidden)
    {
        if (instance != null) instance.commands[name] = command;
    }

    /// <summary>Stand-in only: types a line "name args..." into the console and runs that command.</summary>
    public static void Execute(string line)
    {
        string[] parts = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || instance == null) return;
        Action<string[]> command;
        if (!instance.commands.TryGetValue(parts[0], out command))
        {
            LogError("Unknown command: " + parts[0]);
            return;
        }
        string[] args = new string[parts.Length - 1];
        Array.Copy(parts, 1, args, 0, args.Length);
        command(args);
    }

    public static void Log(string message)
    {
        Console.WriteLine(message);
    }

    public static void LogError(string message)
    {
        Console.WriteLine("Error: " + message);
    }

    private void Awake()
    {
        instance = this;
    }
}

public class WKAssetDatabase : UnityEngine.Object
{
    public List<GameObject> itemPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    private static WKAssetDatabase baseDatabase;
    private static WKAssetDatabase combinedDatabase;

    public static WKAssetDatabase GetBaseAssetDatabase()
    {
        return baseDatabase;
    }

    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        return combinedDatabase;
    }

    internal static void SetDatabases(WKAssetDatabase baseDb, WKAssetDatabase combinedDb)
    {
        baseDatabase = baseDb;
        combinedDatabase = combinedDb;
    }
}

public class UI_TabGroup : MonoBehaviour
{
    public class Tab
    {
        public string name;
        public Button button;
        public GameObject tabObject;
        public Selectable firstSelect;
        public TMP_Text buttonText;
        public bool onlyDev;
    }

    public List<Tab> tabs = new List<Tab>();
    public Color openColor = Color.white;
    public Color closeColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color textOpenColor = Color.white;
    public Color textCloseColor = new Color(0.6f, 0.6f, 0.6f, 1f);
    public bool changeTextColor = true;

    /// <summary>Shows the named tab's object, hides the others and colours the tab buttons.</summary>
    public void SelectTab(string name)
    {
        foreach (Tab tab in tabs)
        {
            if (tab == null) continue;
            bool open = tab.name == name;
            if (tab.tabObject != null) tab.tabObject.SetActive(open);
            if (tab.button != null && tab.button.targetGraphic != null) tab.button.targetGraphic.color = open ? openColor : closeColor;
            if (changeTextColor && tab.buttonText != null) tab.buttonText.color = open ? textOpenColor : textCloseColor;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (tabs.Count > 0 && tabs[0] != null) SelectTab(tabs[0].name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (Tab tab in tabs)
        {
            if (tab == null || tab.button == null) continue;
            string tabName = tab.name;
            tab.button.onClick.AddListener(() => SelectTab(tabName));
        }
    }
}

public class OS_Manager : MonoBehaviour
{
    public class Application
    {
        public string id;
        public GameObject app;
    }

    public List<Application> apps = new List<Application>();
}

public class OS_DesktopData
{
    public string id;
    public string diskName;
}

public class App_PerkPage : MonoBehaviour
{
}

public class OS_Computer_Interface : MonoBehaviour
{
    public OS_Manager managerPrefab;
    public GameObject lever;
    public OS_DesktopData desktopData;
    public Transform playerPosition;

    private OS_Manager computer;

    public OS_Manager GetComputer()
    {
        return computer;
    }

    /// <summary>Starts the live OS from its prefab, under the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (managerPrefab == null) return;
        computer = Instantiate(managerPrefab, transform);
        computer.gameObject.SetActive(true);
    }
}

public class ENV_VendingMachine : MonoBehaviour
{
    public Transform spawnSpot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class ENV_Barterer
{
    public Transform buyItemLocator;
    public Collider inputZone;
}

public class ENV_RoachTrader : MonoBehaviour
{
    public ENV_Barterer barterer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class ENV_RationVendor : MonoBehaviour
{
}

public class CL_Handhold : MonoBehaviour
{
}

public class Clickable : MonoBehaviour
{
}

public class Hand_SpriteController : MonoBehaviour
{
}

public class UT_Highlight : MonoBehaviour
{
    public MeshRenderer meshRenderer;
}

public class UT_HoverInfo : MonoBehaviour
{
    public string infoText;
}

public class UT_HoverCursor : MonoBehaviour
{
    public Texture2D cursor;

    public Texture2D GetCursor()
    {
        return cursor;
    }
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag)
    {
        return tags != null && tags.Contains(tag);
    }

    public void AddTag(string tag)
    {
        if (tags == null) tags = new List<string>();
        if (!tags.Contains(tag)) tags.Add(tag);
    }
}

public class CL_Prop : MonoBehaviour
{
    public bool canInteract;

    private List<Collider> colliders = new List<Collider>();
}
