using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using WhiteKnuckleThirdHandMod;

namespace PluginTests
{
    /// <summary>Starts the game as the example does: the loader's folders, the persistent objects, the
    /// plugin on its own object, then the level.</summary>
    internal static class TestHost
    {
        public static ThirdHandPillMod Mod => ThirdHandPillMod.Instance;

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "com.daltavan.whiteknuckle.somethingcapsule.cfg");

        public static ThirdHandPillMod Start(string configPath = null, bool loadLevel = true)
        {
            Engine.Reset();
            Paths.PluginPath = Path.GetDirectoryName(typeof(ThirdHandPillMod).Assembly.Location);
            Paths.ConfigPath = configPath ?? Directory.CreateTempSubdirectory("thirdhand").FullName;
            StandInLevel.CreatePersistentObjects();
            GameObject loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            ThirdHandPillMod mod = loader.AddComponent<ThirdHandPillMod>();
            Engine.Frame();
            if (loadLevel)
            {
                SceneManager.LoadScene("Level", LoadSceneMode.Single);
                Engine.Run(0.5f);
            }
            return mod;
        }

        public static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Frame();
            Input.SetKey(key, false);
            Engine.Frame();
        }

        public static ENT_Player Player => ENT_Player.GetPlayer();

        public static Item_Object[] Capsules() =>
            Object.FindObjectsByType<Item_Object>(FindObjectsSortMode.None).Where(o => o.name == "item_capsule").ToArray();

        /// <summary>Summons a capsule in front of the camera; returns its item.</summary>
        public static Item Summon()
        {
            CommandConsole.Execute("funsummon item_capsule");
            Engine.Frame();
            return Capsules().Last().itemData;
        }

        /// <summary>Summons a capsule and presses the key; returns what the given item hand then holds.</summary>
        public static Item PickUp(KeyCode key, int hand)
        {
            Summon();
            Press(key);
            return Inventory.instance.itemHands[hand].currentItem;
        }

        /// <summary>Summons a capsule in front of the camera, picks it up with the left hand and eats it.</summary>
        public static void EatCapsule()
        {
            foreach (Item_Object other in Capsules()) Object.DestroyImmediate(other.gameObject);
            PickUp(KeyCode.Mouse0, 0);
            Press(KeyCode.Mouse0);
        }

        public static void Unlock()
        {
            for (int i = 0; i < 5; i++) EatCapsule();
            Engine.Frame();
        }
    }
}
