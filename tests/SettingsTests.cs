/*
 * Tests the third-hand controls tab that the mod adds to settings tab groups, and the key
 * rebinding done through it. The tab is added only to a group that has a keyboard tab and no
 * third-hand tab, and never twice. It holds grab, drop, swap and reset rows. A row click starts
 * listening for a key, which is accepted only after a short delay and is written to the config
 * file. Mouse buttons are ignored and Escape cancels. The helpers find and click UI objects by
 * name among active objects and build bare tab groups to check which ones receive the tab.
 */
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PluginTests
{
    public class SettingsTests
    {
        [Fact]
        public void ControlsTabIsAddedOncePerGroupWithRowsFromTheTemplate()
        {
            TestHost.Start();
            TestHost.Press(KeyCode.Escape);
            TestHost.Press(KeyCode.Escape);
            TestHost.Press(KeyCode.Escape);
            UI_TabGroup group = Object.FindObjectsByType<UI_TabGroup>(FindObjectsSortMode.None).Single();
            // After the three Escape presses exactly one tab group exists, and the new tab comes
            // after the keyboard and controller tabs.
            Assert.Equal(new[] { "keyboard", "controller", "thirdhand" }, group.tabs.Select(t => t.name));
            UI_TabGroup.Tab tab = group.tabs[2];
            Assert.Equal("THIRD HAND", tab.buttonText.text);
            // The new tab button sits beside the two existing ones under the same parent.
            Assert.Equal(3, tab.button.transform.parent.childCount);

            Click("Tab_ThirdHand");
            Engine.Frame();
            Assert.Equal("Panel_ThirdHandBinds", tab.tabObject.name);
            Assert.True(tab.tabObject.activeInHierarchy);
            Assert.False(group.tabs[0].tabObject.activeSelf);
            Transform content = tab.tabObject.GetComponentInChildren<VerticalLayoutGroup>().transform;
            Transform[] rows = Enumerable.Range(0, content.childCount).Select(content.GetChild).ToArray();
            Assert.Equal(new[] { "Row_ThirdHandGrab", "Row_ThirdHandDrop", "Row_ThirdHandTransfer", "Row_ThirdHandReset" }, rows.Select(r => r.name));
            Assert.Equal(new[] { "THIRD HAND GRAB / USE", "THIRD HAND DROP / STASH", "THIRD HAND SWAP HAND", "RESET THIRD HAND BINDS" },
                rows.Select(r => r.Find("Title").GetComponent<TMP_Text>().text));
            Assert.Equal(new[] { "MIDDLE MOUSE", "MOUSE 5", "MOUSE 4", "RESET" }, rows.Select(r => Label(r.name)));
            // The rows carry no RebindActionUI, while the keyboard panel still has its two, so the
            // rows take only layout and text from the template.
            Assert.Empty(tab.tabObject.GetComponentsInChildren<RebindActionUI>(true));
            Assert.Equal(2, group.tabs[0].tabObject.GetComponentsInChildren<RebindActionUI>(true).Length);

            SceneManager.LoadScene("Level", LoadSceneMode.Single);
            TestHost.Press(KeyCode.Escape);
            // After a single Level reload the menu's group still has three tabs, so the tab is not
            // added twice.
            Assert.Equal(3, Object.FindObjectsByType<UI_TabGroup>(FindObjectsSortMode.None).Single().tabs.Count);
        }

        [Fact]
        public void OnlyAGroupWithAKeyboardTabAndNoThirdHandTabGetsTheTab()
        {
            TestHost.Start();
            Assert.Equal(2, Group("video", "audio").tabs.Count);
            Assert.Equal(2, Group("controller", "audio").tabs.Count);
            Assert.Equal(2, Group("keyboard", "thirdhand").tabs.Count);
            // Only the keyboard plus audio group gains a tab: groups without a keyboard tab, or
            // with a thirdhand tab already, keep two.
            Assert.Equal(3, Group("keyboard", "audio").tabs.Count);
        }

        [Fact]
        public void KeyPressedWhileListeningIsBoundSavedReadBackAndReset()
        {
            TestHost.Start();
            // The config path is read before the restart so the second Start loads the folder
            // where G was saved.
            string config = Paths.ConfigPath;
            OpenTab();
            Click("Row_ThirdHandGrab");
            Engine.Frame();
            Assert.Equal("PRESS ANY KEY...", Label("Row_ThirdHandGrab"));
            // Keys pressed in the first moments of listening are ignored, so 0.3 s passes before G
            // is pressed.
            Engine.Run(0.3f);
            TestHost.Press(KeyCode.G);
            Assert.Equal("G", Label("Row_ThirdHandGrab"));
            Assert.Contains("ThirdHandGrabKey = G", File.ReadAllText(TestHost.ConfigFile));

            TestHost.Start(config);
            Input.SetKey(KeyCode.G, true);
            Engine.Frame();
            Assert.True(InputManager.GetButton("ThirdHand").Pressed);
            Input.SetKey(KeyCode.G, false);
            OpenTab();
            Assert.Equal("G", Label("Row_ThirdHandGrab"));
            Click("Row_ThirdHandDrop");
            Engine.Run(0.3f);
            TestHost.Press(KeyCode.H);
            Assert.Equal("H", Label("Row_ThirdHandDrop"));
            Click("Row_ThirdHandReset");
            // Reset restores both rows to their defaults and saves Mouse2 and Mouse4 back to the
            // file.
            Assert.Equal("MIDDLE MOUSE", Label("Row_ThirdHandGrab"));
            Assert.Equal("MOUSE 5", Label("Row_ThirdHandDrop"));
            string saved = File.ReadAllText(TestHost.ConfigFile);
            Assert.Contains("ThirdHandGrabKey = Mouse2", saved);
            Assert.Contains("ThirdHandDropKey = Mouse4", saved);
        }

        [Fact]
        public void EscapeCancelsAndMouseButtonsOrEarlyKeysAreNotBound()
        {
            TestHost.Start();
            OpenTab();
            Click("Row_ThirdHandDrop");
            // G comes right after the click, inside the ignore window, and both mouse buttons are
            // refused, so the row is still listening afterwards.
            TestHost.Press(KeyCode.G);
            Engine.Run(0.2f);
            TestHost.Press(KeyCode.Mouse0);
            TestHost.Press(KeyCode.Mouse1);
            Assert.Equal("PRESS ANY KEY...", Label("Row_ThirdHandDrop"));

            TestHost.Press(KeyCode.Escape);
            OpenTab();
            // Cancelling leaves both the label and the saved key unchanged.
            Assert.Equal("MOUSE 5", Label("Row_ThirdHandDrop"));
            Assert.Contains("ThirdHandDropKey = Mouse4", File.ReadAllText(TestHost.ConfigFile));

            // Escape at once still closes the menu, and the listening ends with it.
            Click("Row_ThirdHandGrab");
            TestHost.Press(KeyCode.Escape);
            Engine.Run(0.3f);
            TestHost.Press(KeyCode.W);
            // W, pressed after the 0.3 s window, is not bound, because the menu closed and
            // listening ended with it.
            Assert.Equal(KeyCode.Mouse2, TestHost.Mod.GrabKey);
            Assert.False(TestHost.Mod.IsRebinding);
        }

        private static void OpenTab()
        {
            TestHost.Press(KeyCode.Escape);
            Click("Tab_ThirdHand");
            Engine.Frame();
        }

        /// <summary>
        /// Single throws unless exactly one active object has the name, so each lookup also checks
        /// that there are no duplicates.
        /// </summary>
        private static GameObject Find(string name) =>
            Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g != null && g.activeInHierarchy && g.name == name);

        private static void Click(string name) => Find(name).GetComponentInChildren<Button>().onClick.Invoke();

        /// <summary>
        /// The row's key label is the text inside its button, not the Title text.
        /// </summary>
        private static string Label(string row) => Find(row).GetComponentInChildren<Button>().GetComponentInChildren<TMP_Text>().text;

        private static UI_TabGroup Group(params string[] names)
        {
            // The object is built while inactive so the tabs list is filled before the group
            // becomes active; activating it and running one frame gives the mod its chance to add
            // the tab.
            GameObject go = new GameObject("Settings_" + string.Join("_", names));
            go.SetActive(false);
            UI_TabGroup group = go.AddComponent<UI_TabGroup>();
            foreach (string name in names)
            {
                GameObject button = new GameObject("Tab_" + name);
                button.transform.SetParent(go.transform, false);
                TMP_Text text = button.AddComponent<TextMeshProUGUI>();
                text.text = name.ToUpperInvariant();
                GameObject panel = new GameObject("Panel_" + name);
                panel.transform.SetParent(go.transform, false);
                group.tabs.Add(new UI_TabGroup.Tab { name = name, button = button.AddComponent<Button>(), tabObject = panel, buttonText = text });
            }
            go.SetActive(true);
            Engine.Frame();
            return group;
        }
    }
}
