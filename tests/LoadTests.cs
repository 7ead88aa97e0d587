/*
 * Starts the plugin without a level and checks that it registers itself as Instance, writes the
 * three default control keys to its config, and adds a ThirdHand button that reads pressed while
 * Mouse2 is held.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using WhiteKnuckleThirdHandMod;
using Xunit;

namespace PluginTests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsConfigPatchesAndRegistersTheCommand()
        {
            ThirdHandPillMod mod = TestHost.Start(loadLevel: false);

            Assert.Same(mod, ThirdHandPillMod.Instance);
            string cfg = File.ReadAllText(TestHost.ConfigFile);
            Assert.Contains("ThirdHandGrabKey = Mouse2", cfg);
            Assert.Contains("ThirdHandDropKey = Mouse4", cfg);
            Assert.Contains("ThirdHandTransferKey = Mouse3", cfg);

            InputManager.ButtonInput button = InputManager.GetButton("ThirdHand");
            Assert.Equal("ThirdHand", button.name);
            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            // One frame with Mouse2 down is enough for the new button to read pressed, even before
            // any capsule is eaten.
            Assert.True(button.Pressed);
        }
    }
}
