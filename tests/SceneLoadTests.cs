/*
 * Tests how the mod responds to scene loads. A single load of Level clears pills, the third hand,
 * the choke and the overlays, and puts four capsules back. An additive Level load keeps all
 * progress and does not restock, while loading Main-Menu additively resets it. Once the plugin's
 * object is destroyed, it no longer intercepts input or responds to loads.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using WhiteKnuckleThirdHandMod;
using Xunit;

namespace PluginTests
{
    public class SceneLoadTests
    {
        [Fact]
        public void SingleLoadResetsProgressAndOverlaysAndRestocksTheMachines()
        {
            ThirdHandPillMod mod = TestHost.Start();
            Random.InitState(3);
            TestHost.Unlock();
            Assert.True(mod.TriggerEyePokeWarning(TestHost.Player));
            Engine.Run(0.5f);
            mod.StartChokeAttack(TestHost.Player);
            Assert.True(mod.IsChoking);
            Assert.True(CanvasOn("SomethingCapsule_EyeBlindCanvas"));
            Assert.True(CanvasOn("MutagenGreenVignetteCanvas"));

            SceneManager.LoadScene("Level", LoadSceneMode.Single);
            // The overlays are hidden as soon as the load call returns, before any frame runs.
            Assert.False(CanvasOn("SomethingCapsule_EyeBlindCanvas"));
            Assert.False(CanvasOn("MutagenGreenVignetteCanvas"));
            Engine.Run(1.5f);
            Assert.Equal(0, mod.PillsEaten);
            Assert.False(mod.ThirdHandUnlocked);
            Assert.False(mod.IsChoking);
            Assert.Equal(2, TestHost.Player.hands.Length);
            Assert.False(CanvasOn("SomethingCapsule_EyeBlindCanvas"));
            Item_Object[] capsules = TestHost.Capsules();
            Assert.Equal(4, capsules.Length);
            // The restocked machines offer exactly four capsules, all placed beyond z 2.5.
            Assert.All(capsules, c => Assert.True(c.transform.position.z > 2.5f));

            // Four capsules leave the player with two hands; the fifth unlocks the third hand.
            for (int i = 0; i < 4; i++) TestHost.EatCapsule();
            Engine.Frame();
            Assert.Equal(2, TestHost.Player.hands.Length);
            TestHost.EatCapsule();
            Engine.Frame();
            Assert.Equal(3, TestHost.Player.hands.Length);
        }

        [Fact]
        public void AdditiveLoadKeepsProgressAndAMenuLoadResetsIt()
        {
            ThirdHandPillMod mod = TestHost.Start();
            Engine.Run(1f);
            TestHost.EatCapsule();
            TestHost.EatCapsule();
            Assert.Empty(TestHost.Capsules());
            SceneManager.LoadScene("Level", LoadSceneMode.Additive);
            // An additive reload keeps the two pills eaten and offers no new capsules, so three
            // more, making five, unlock the hand.
            Engine.Run(1.5f);
            Assert.Equal(2, mod.PillsEaten);
            Assert.Empty(TestHost.Capsules());
            for (int i = 0; i < 3; i++) TestHost.EatCapsule();
            Engine.Frame();
            Assert.True(mod.ThirdHandUnlocked);
            mod.StartChokeAttack(TestHost.Player);
            SceneManager.LoadScene("Level", LoadSceneMode.Additive);
            Assert.True(mod.ThirdHandUnlocked);
            Assert.True(mod.IsChoking);

            // Loading the menu resets progress even additively, and the reset takes effect at
            // once.
            SceneManager.LoadScene("Main-Menu", LoadSceneMode.Additive);
            Assert.Equal(0, mod.PillsEaten);
            Assert.False(mod.ThirdHandUnlocked);
            Assert.False(mod.IsChoking);
        }

        [Fact]
        public void DestroyedPluginNoLongerPatchesInputOrHearsSceneLoads()
        {
            ThirdHandPillMod mod = TestHost.Start();
            TestHost.EatCapsule();
            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            // With one pill eaten the hand is still locked, yet Mouse2 already reads as ThirdHand
            // and not as Hand-Swap.
            Assert.True(InputManager.GetButton("ThirdHand").Pressed);
            Assert.False(InputManager.GetButton("Hand-Swap").Pressed);

            Object.Destroy(mod.gameObject);
            Engine.Frame();
            Assert.False(InputManager.GetButton("ThirdHand").Pressed);
            // After destruction Mouse2 falls back to Hand-Swap, and a single Level load neither
            // resets the pill count nor restocks capsules.
            Assert.True(InputManager.GetButton("Hand-Swap").Pressed);
            SceneManager.LoadScene("Level", LoadSceneMode.Single);
            Engine.Run(1.5f);
            Assert.Equal(1, mod.PillsEaten);
            Assert.Empty(TestHost.Capsules());
        }

        private static bool CanvasOn(string name) =>
            Resources.FindObjectsOfTypeAll<Canvas>().Any(c => c != null && c.name == name && c.enabled);
    }
}
