/*
 * Checks eating capsules: each use eats one, plays the swallow sound, destroys the capsule and
 * shows the green vignette. The fifth capsule adds a third hand, after which capsules are no
 * longer eaten. Also checks how that hand is linked into the UI, inventory and grab arrays, how it
 * is rebuilt, and that the vignette is a recoloured copy.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using WhiteKnuckleThirdHandMod;
using Xunit;

namespace PluginTests
{
    public class EatingTests
    {
        /// <summary>
        /// Counts audio sources currently playing a clip of that name, so a source that has
        /// finished no longer counts.
        /// </summary>
        private static int Sounds(string clip) =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Count(s => s.clip != null && s.clip.name == clip && s.isPlaying);

        /// <summary>
        /// Reads a private array field of the player by reflection, and throws if the field is
        /// missing.
        /// </summary>
        private static int Length(string field) =>
            ((System.Array)typeof(ENT_Player).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TestHost.Player)).Length;

        /// <summary>
        /// Allows 0.001 per channel, unlike an exact Color comparison.
        /// </summary>
        private static void Near(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 0.001f);
            Assert.Equal(expected.g, actual.g, 0.001f);
            Assert.Equal(expected.b, actual.b, 0.001f);
            Assert.Equal(expected.a, actual.a, 0.001f);
        }

        [Fact]
        public void EachUseEatsOneCapsuleAndTheFifthUnlocks()
        {
            ThirdHandPillMod mod = TestHost.Start();

            Item item = TestHost.PickUp(KeyCode.Mouse0, 0);
            Assert.Equal("Something Capsule", item.itemName);
            Assert.Equal(0, mod.PillsEaten);
            // Kept so the test can check that eating destroys it; Unity's overloaded == makes a
            // destroyed object equal null.
            Item_Object world = item.GetDropObject(false);
            HandItem held = TestHost.Player.hands[0].GetHandItem();
            Assert.IsType<PillHandItem>(held);

            // This one press eats the held capsule, and the count, sound, emptied hand and
            // destroyed objects below all follow from it.
            TestHost.Press(KeyCode.Mouse0);
            Assert.Equal(1, mod.PillsEaten);
            Assert.Equal(1, Sounds("PillSwallow"));
            Assert.Null(Inventory.instance.itemHands[0].currentItem);
            Assert.True(world == null);
            Assert.True(held == null);
            Canvas vignette = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Single(c => c.name == "MutagenGreenVignetteCanvas");
            Assert.True(vignette.enabled);

            // A second Use on the same held capsule eats nothing.
            held.Use();
            Assert.Equal(1, mod.PillsEaten);

            for (int i = 2; i <= 4; i++)
            {
                TestHost.EatCapsule();
                Assert.Equal(i, mod.PillsEaten);
            }
            Assert.False(mod.ThirdHandUnlocked);
            Assert.Equal(2, TestHost.Player.hands.Length);
            Assert.Equal(0, Sounds("ThirdHandMutate"));

            TestHost.EatCapsule();
            Assert.Equal(5, mod.PillsEaten);
            Assert.True(mod.ThirdHandUnlocked);
            // The fifth capsule grows the hands from 2 to 3 and starts the mutate sound once.
            Assert.Equal(3, TestHost.Player.hands.Length);
            Assert.Equal(1, Sounds("ThirdHandMutate"));

            // Once the swallow sound has ended, a sixth capsule stays in hand 0 on use, uneaten,
            // with its world object kept.
            Engine.Run(2f);
            Assert.Equal(0, Sounds("PillSwallow"));
            Item sixth = TestHost.PickUp(KeyCode.Mouse0, 0);
            Assert.Equal("Something Capsule", sixth.itemName);
            TestHost.Press(KeyCode.Mouse0);
            Assert.Equal(5, mod.PillsEaten);
            Assert.Same(sixth, Inventory.instance.itemHands[0].currentItem);
            Assert.True(sixth.GetDropObject(false) != null);
            Assert.Equal(0, Sounds("PillSwallow"));
        }

        [Fact]
        public void TheThirdHandIsBuiltFromTheRightHandAndRebuilt()
        {
            TestHost.Start();
            TestHost.Unlock();

            ENT_Player player = TestHost.Player;
            Assert.Equal(3, player.hands.Length);
            ENT_Player.Hand third = player.hands[2];
            Assert.Equal("HandModel_ThirdMiddle", third.handModel.name);
            Assert.Equal("ThirdHand", third.fireButton);
            Assert.NotNull(third.handSprite);
            Assert.Same(third, third.handBase.hand);

            CL_UIManager ui = CL_UIManager.instance;
            Assert.Equal(3, ui.interactImages.Length);
            Assert.Equal(3, ui.interactOverlays.Length);
            Image image = ui.interactImages[2];
            Assert.Equal("InteractImage_ThirdHand", image.name);
            Assert.Equal("InteractOverlay_ThirdHand", ui.interactOverlays[2].name);
            Assert.Same(image, third.uiInteract);

            Inventory.ItemHand[] itemHands = Inventory.instance.itemHands;
            Assert.Equal(3, itemHands.Length);
            Assert.Same(third, itemHands[2].hand);
            Assert.Same(itemHands[2], third.inventoryHand);
            Assert.Equal("HandInventoryRoot_Third", itemHands[2].handInventoryRoot.name);

            // The player's private grab-anywhere arrays also hold one slot per hand.
            Assert.Equal(3, Length("grabAnywhereFakeHandholds"));
            Assert.Equal(3, Length("grabAnywherePosition"));
            Assert.Equal(3, Length("grabAnywhereHit"));

            // Removing the third hand makes the next frame build a new one that reuses the same UI
            // image, with every array back at three rather than four.
            player.hands = new[] { player.hands[0], player.hands[1] };
            Engine.Frame();
            Assert.Equal(3, player.hands.Length);
            ENT_Player.Hand rebuilt = player.hands[2];
            Assert.NotSame(third, rebuilt);
            Assert.Equal("HandModel_ThirdMiddle", rebuilt.handModel.name);
            Assert.Equal(3, ui.interactImages.Length);
            Assert.Same(image, rebuilt.uiInteract);
            Assert.Equal(3, Inventory.instance.itemHands.Length);
            Assert.Same(rebuilt, Inventory.instance.itemHands[2].hand);
            Assert.Equal(3, Length("grabAnywhereFakeHandholds"));
        }

        [Fact]
        public void TheGreenVignetteIsARecolouredCopyOfTheBloodiedOne()
        {
            TestHost.Start();
            Texture2D blood = CL_UIManager.instance.vignettes.Select(v => v.image.sprite.texture).Single(t => t.name == "BloodiedVignette");
            // Pixel 0 is opaque red and pixel 1 is red at alpha 0.001, so one pixel is recoloured
            // and one is left alone.
            blood.SetPixel(0, 0, new Color(1f, 0f, 0f, 1f));
            blood.SetPixel(1, 0, new Color(1f, 0f, 0f, 0.001f));

            TestHost.EatCapsule();
            Image green = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Single(i => i.name == "MutagenGreenVignetteImage");
            Texture2D tex = green.sprite.texture;
            Assert.NotSame(blood, tex);
            Near(new Color(0.12f, 1f, 0.16f, 1f), tex.GetPixel(0, 0));
            // Near-transparent pixels stay as they are; the default fill (0.6, 0.05, 0.05, 0.9) maps by the same rule.
            Assert.Equal(new Color(1f, 0f, 0f, 0.001f), tex.GetPixel(1, 0));
            Near(new Color(0.0945f, 0.858f, 0.1185f, 0.9f), tex.GetPixel(2, 0));
            // The source keeps its red pixel, so the recolour wrote only to the copy.
            Assert.Equal(new Color(1f, 0f, 0f, 1f), blood.GetPixel(0, 0));
        }
    }
}
