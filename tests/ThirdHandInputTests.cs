/*
 * Tests the third hand's controls: the grab key grips handholds and picks up items, the drop key
 * puts the held item down in front of the camera, and the transfer key moves items between hands.
 * It also checks that Mouse2 acts as the hand swap only while the grab key is bound elsewhere.
 * Both third-hand buttons must read false while the game is paused, a rebind is listening, or a
 * choke is under way.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PluginTests
{
    public class ThirdHandInputTests
    {
        private static Inventory.ItemHand[] Hands => Inventory.instance.itemHands;

        private static void AssertThirdHandButtons(bool expected)
        {
            // A frame runs first so the buttons reflect keys set since the last frame; ThirdHand
            // and ThirdHandThrow must always agree.
            Engine.Frame();
            Assert.Equal(expected, InputManager.GetButton("ThirdHand").Pressed);
            Assert.Equal(expected, InputManager.GetButton("ThirdHandThrow").Pressed);
        }

        [Fact]
        public void GrabKeyGripsTheHandholdAndPicksUpWithTheThirdHand()
        {
            TestHost.Start();
            TestHost.Unlock();
            ENT_Player player = TestHost.Player;

            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            Assert.True(player.hands[2].IsHolding());
            // Only the third hand grips; neither main hand takes the handhold.
            Assert.False(player.hands[0].IsHolding() || player.hands[1].IsHolding());
            Input.SetKey(KeyCode.Mouse2, false);
            Engine.Frame();
            Assert.False(player.hands[2].IsHolding());

            Item capsule = TestHost.Summon();
            TestHost.Press(KeyCode.Mouse2);
            Assert.Same(capsule, Hands[2].currentItem);
            Assert.Null(Hands[0].currentItem);
            Assert.Null(Hands[1].currentItem);
        }

        [Fact]
        public void HandSwapIsBlockedOnlyWhileGrabIsMouse2AndTheThirdHandFollowsTheBoundKey()
        {
            TestHost.Start();
            Item left = TestHost.PickUp(KeyCode.Mouse0, 0);
            // Before unlock, with the grab key on Mouse2, pressing it does not swap hands: the
            // item stays in the left hand.
            TestHost.Press(KeyCode.Mouse2);
            Assert.Same(left, Hands[0].currentItem);
            Assert.Null(Hands[1].currentItem);

            string config = Directory.CreateTempSubdirectory("thirdhand").FullName;
            // The config file is written before the second Start so the plugin reads G as its grab
            // key.
            File.WriteAllText(Path.Combine(config, "com.daltavan.whiteknuckle.somethingcapsule.cfg"), "[Controls]\nThirdHandGrabKey = G\n");
            TestHost.Start(config);
            TestHost.Unlock();
            left = TestHost.PickUp(KeyCode.Mouse0, 0);
            TestHost.Press(KeyCode.Mouse2);
            Assert.Null(Hands[0].currentItem);
            // With the grab on G, Mouse2 is the hand swap again and moves the left item to the
            // right hand.
            Assert.Same(left, Hands[1].currentItem);

            Item capsule = TestHost.Summon();
            TestHost.Press(KeyCode.Mouse2);
            // Mouse2 no longer picks up with the third hand; only the bound G does.
            Assert.Null(Hands[2].currentItem);
            TestHost.Press(KeyCode.G);
            Assert.Same(capsule, Hands[2].currentItem);
        }

        [Fact]
        public void ThirdHandButtonsReadFalseWhilePausedRebindingOrChoking()
        {
            TestHost.Start();
            TestHost.Unlock();
            Input.SetKey(KeyCode.Mouse2, true);
            Input.SetKey(KeyCode.Mouse4, true);
            AssertThirdHandButtons(true);

            TestHost.Press(KeyCode.Escape);
            Assert.True(CL_GameManager.gMan.isPaused);
            AssertThirdHandButtons(false);
            TestHost.Press(KeyCode.Escape);
            AssertThirdHandButtons(true);

            // Listening for a rebind turns the buttons off even without the menu open.
            TestHost.Mod.StartListeningForRebind("grab");
            AssertThirdHandButtons(false);
            Engine.Run(0.3f);
            TestHost.Press(KeyCode.Escape);
            TestHost.Press(KeyCode.Escape);
            // Two Escape presses after the delay leave neither listening nor the pause active, and
            // the buttons work again.
            Assert.False(TestHost.Mod.IsRebinding || CL_GameManager.gMan.isPaused);
            AssertThirdHandButtons(true);

            TestHost.Mod.StartChokeAttack(TestHost.Player);
            AssertThirdHandButtons(false);
        }

        [Fact]
        public void DropKeyDropsTheThirdHandsItemInFrontOfTheCameraButNotWhilePaused()
        {
            TestHost.Start();
            TestHost.Unlock();
            Item capsule = TestHost.PickUp(KeyCode.Mouse2, 2);
            Assert.NotNull(capsule);

            TestHost.Press(KeyCode.Escape);
            // While paused the drop key is ignored and the item stays in the third hand.
            TestHost.Press(KeyCode.Mouse4);
            Assert.Same(capsule, Hands[2].currentItem);
            TestHost.Press(KeyCode.Escape);

            TestHost.Press(KeyCode.Mouse4);
            Assert.Null(Hands[2].currentItem);
            Transform cam = TestHost.Player.cam.transform;
            Item_Object dropped = TestHost.Capsules().Single(o => o.itemData == capsule);
            Assert.True(dropped.gameObject.activeInHierarchy);
            // The dropped capsule is placed 0.8 in front of the camera, within a 0.01 tolerance.
            Assert.True((dropped.transform.position - (cam.position + cam.forward * 0.8f)).magnitude < 0.01f);
        }

        [Fact]
        public void TransferKeyMovesALoneLeftItemToTheThirdHandAndRotatesThree()
        {
            TestHost.Start();
            TestHost.Unlock();
            Item first = TestHost.PickUp(KeyCode.Mouse0, 0);
            // With only a left item and an empty right hand, the transfer moves it straight to the
            // third hand.
            TestHost.Press(KeyCode.Mouse3);
            Assert.Same(first, Hands[2].currentItem);
            Assert.Null(Hands[0].currentItem);
            Assert.Null(Hands[1].currentItem);

            Item left = TestHost.PickUp(KeyCode.Mouse0, 0);
            Item right = TestHost.PickUp(KeyCode.Mouse1, 1);
            TestHost.Press(KeyCode.Mouse3);
            Assert.Same(left, Hands[2].currentItem);
            Assert.Same(first, Hands[1].currentItem);
            // With all three hands full, items move left to third, third to right and right to
            // left.
            Assert.Same(right, Hands[0].currentItem);
        }
    }
}
