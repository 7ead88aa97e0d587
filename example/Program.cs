// The host's part: sets the loader's folders, loads the plugin as the loader does, loads the level,
// then runs one stdin line after another (see README.md) with at least one frame after each.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WhiteKnuckleThirdHandMod;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The mod's own assembly folder serves as the plugin folder. Both paths must be set
            // before the plugin first reads its Config, because that property builds the file path
            // from Paths.ConfigPath and the plugin's GUID.
            Paths.PluginPath = Path.GetDirectoryName(typeof(ThirdHandPillMod).Assembly.Location);
            // EXAMPLE_CONFIG, when it is set, takes the place of a config folder under the working
            // directory. ConfigFile.Save creates that folder if it does not exist.
            Paths.ConfigPath = Environment.GetEnvironmentVariable("EXAMPLE_CONFIG") ?? Path.Combine(Directory.GetCurrentDirectory(), "config");

            StandInLevel.CreatePersistentObjects();
            // The plugin sits on its own object that is kept across loads, so the Single load of
            // Level below does not destroy it.
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<ThirdHandPillMod>();
            Engine.Frame();
            SceneManager.LoadScene("Level", LoadSceneMode.Single);

            string line;
            // Reading stops at the end of input, where ReadLine returns null. Only lines that are
            // not empty are echoed with "> ".
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0) Console.WriteLine("> " + line);
                RunLine(line);
                // A frame follows every line, even an empty one or one whose key name failed to
                // parse. A blank line therefore advances the game by exactly one frame.
                Engine.Frame();
            }
        }

        /// <summary>
        /// The line is split on spaces, and runs of spaces are dropped. The first word chooses the
        /// command without regard to case, and the second word is the argument, which is empty when
        /// missing. Any unlisted first word sends the whole trimmed line to CommandConsole.Execute.
        /// </summary>
        private static void RunLine(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string arg = parts.Length > 1 ? parts[1] : "";
            KeyCode key;
            switch (parts[0].ToLowerInvariant())
            {
                case "wait":
                    // The seconds are parsed in invariant culture, so "wait 0.5" works in any
                    // locale. A missing or malformed number makes float.Parse throw, which ends
                    // Main.
                    Engine.Run(float.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "press":
                    // press sets the key down, runs one frame with it held, and sets it up again.
                    // The frame that Main runs afterwards then sees the key released.
                    if (!ParseKey(arg, out key)) return;
                    Input.SetKey(key, true);
                    Engine.Frame();
                    Input.SetKey(key, false);
                    break;
                case "hold":
                case "release":
                    // hold and release share one case, and only hold sets the key down. The key
                    // stays down across later lines until a matching release.
                    if (ParseKey(arg, out key)) Input.SetKey(key, parts[0].ToLowerInvariant() == "hold");
                    break;
                case "click":
                    Click(arg);
                    break;
                case "load":
                    // The load is additive only when the third word is "additive" in any case.
                    // Anything else replaces the loaded scenes.
                    bool additive = parts.Length > 2 && parts[2].ToLowerInvariant() == "additive";
                    SceneManager.LoadScene(arg, additive ? LoadSceneMode.Additive : LoadSceneMode.Single);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    CommandConsole.Execute(line);
                    break;
            }
        }

        /// <summary>
        /// Enum.TryParse ignores case here, so "mouse0" matches Mouse0. It also accepts a plain
        /// number and returns that value cast to KeyCode.
        /// </summary>
        private static bool ParseKey(string name, out KeyCode key)
        {
            if (Enum.TryParse(name, true, out key)) return true;
            Console.WriteLine("unknown key " + name);
            return false;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only active objects with exactly
        /// this name are kept. The first enabled Button under the first match is invoked, and the
        /// search stops there. GetComponentsInChildren(false) includes the object itself and skips
        /// inactive children.
        /// </summary>
        private static void Click(string name)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go == null || !go.activeInHierarchy || go.name != name) continue;
                foreach (Button button in go.GetComponentsInChildren<Button>(false))
                {
                    if (!button.enabled) continue;
                    Console.WriteLine("click " + button.name);
                    // onClick.Invoke runs the listeners directly and does not check the button's
                    // interactable flag.
                    button.onClick.Invoke();
                    return;
                }
            }
            Console.WriteLine("no active button at " + name);
        }

        /// <summary>
        /// Prints one line for each visible sprite or mesh renderer, image, text and canvas. Then
        /// it prints every item_capsule, active or not, and finally the player's hands and health,
        /// or nothing more when there is no player. The inactive objects that FindObjectsOfTypeAll
        /// returns are filtered out through enabled and activeInHierarchy.
        /// </summary>
        private static void Show()
        {
            foreach (Renderer r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                SpriteRenderer sr = r as SpriteRenderer;
                if (sr != null)
                {
                    Console.WriteLine($"sprite {sr.name} sprite={Name(sr.sprite)} alpha={F(sr.color.a)}");
                    continue;
                }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // sharedMaterial is read so that reading the texture does not create a
                // per-renderer copy of the material, which the material property would do.
                Texture tex = r.sharedMaterial != null ? r.sharedMaterial.mainTexture : null;
                string size = tex != null ? $" {tex.width}x{tex.height}" : "";
                Console.WriteLine($"mesh {r.name} mesh={Name(mf != null ? mf.sharedMesh : null)} texture={Name(tex)}{size}");
            }
            foreach (Image image in Resources.FindObjectsOfTypeAll<Image>())
            {
                if (image == null || !image.enabled || !image.gameObject.activeInHierarchy) continue;
                Console.WriteLine($"image {image.name} sprite={Name(image.sprite)} alpha={F(image.color.a)}");
            }
            foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (text != null && text.enabled && text.gameObject.activeInHierarchy) Console.WriteLine($"text {text.transform.parent.name}/{text.name} \"{text.text}\"");
            }
            foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                if (canvas != null && canvas.enabled && canvas.gameObject.activeInHierarchy) Console.WriteLine("canvas " + canvas.name);
            }
            foreach (Item_Object io in Resources.FindObjectsOfTypeAll<Item_Object>())
            {
                // Capsules are listed even when inactive, and the active field shows which state
                // each one is in.
                if (io == null || io.gameObject.name != "item_capsule") continue;
                Vector3 p = io.transform.position;
                Console.WriteLine($"capsule at=({F(p.x)},{F(p.y)},{F(p.z)}) active={io.gameObject.activeInHierarchy}");
            }
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;
            for (int i = 0; i < player.hands.Length; i++)
            {
                Inventory.ItemHand itemHand = player.hands[i].inventoryHand;
                string item = itemHand != null && itemHand.currentItem != null ? itemHand.currentItem.itemName : "none";
                Console.WriteLine($"hand {i} model={Name(player.hands[i].handModel)} item={item}");
            }
            Console.WriteLine("health " + F(player.health));
        }

        private static string Name(UnityEngine.Object obj)
        {
            // Unity's == null gives "none" for both null and destroyed objects. An empty name
            // prints as "unnamed".
            return obj == null ? "none" : obj.name.Length > 0 ? obj.name : "unnamed";
        }

        private static string F(float value)
        {
            // Prints at most two decimals, drops trailing zeros and always uses a dot. For
            // example, 0.456 prints as 0.46, 1 prints as 1 and 0.5 prints as 0.5.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
