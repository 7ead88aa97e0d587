/*
 * Tests the third hand's hostile actions: choking, slapping, eye poking, stealing, bag grabs,
 * rogue drops and uses, climb slips, and the director that picks among them. Each test starts the
 * host, unlocks the third hand, triggers an attack or warning on the mod, then advances game time
 * with Engine.Run or Engine.Frame. Assertions are placed on both sides of each warning's delay to
 * pin when it resolves. The director tests seed UnityEngine.Random and watch console output for a
 * marker string to see when and what it chose.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WhiteKnuckleThirdHandMod;
using Xunit;

namespace PluginTests
{
    public class HostileHandTests
    {
        /// <summary>
        /// Every test here needs the third hand present, so the host is started and then unlocked
        /// before the mod is returned.
        /// </summary>
        private static ThirdHandPillMod Unlocked()
        {
            ThirdHandPillMod mod = TestHost.Start();
            TestHost.Unlock();
            return mod;
        }

        /// <summary>
        /// Index 2 of the inventory's item hands is the third hand, matching player.hands[2] in
        /// these tests.
        /// </summary>
        private static Item Held(int hand) => Inventory.instance.itemHands[hand].currentItem;

        /// <summary>
        /// FindObjectsOfTypeAll also returns disabled and inactive objects, so only enabled, active
        /// overlays count; an empty array means no part of the view is blinded.
        /// </summary>
        private static Image[] BlindImages() =>
            Resources.FindObjectsOfTypeAll<Image>().Where(i => i.name.EndsWith("EyeBlindOverlay") && i.enabled && i.gameObject.activeInHierarchy).ToArray();

        [Fact]
        public void ChokeDamagesEachTickAndAlternatingClicksEscapeSoonerThanOneButton()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player player = TestHost.Player;

            mod.StartChokeAttack(player);
            Assert.True(mod.IsChoking);
            // Each damage tick removes 0.25 health: one tick has landed by 0.9 s, and a second by
            // 2.05 s.
            Engine.Run(0.9f);
            Assert.Equal(0.75f, player.health, 3);
            Engine.Run(1.15f);
            Assert.Equal(0.5f, player.health, 3);

            // The choke must still hold before every press; seven presses alternating Mouse0 and
            // Mouse1 end it, while the run below needs ten presses of Mouse0 alone.
            for (int i = 0; i < 7; i++)
            {
                Assert.True(mod.IsChoking);
                TestHost.Press(i % 2 == 0 ? KeyCode.Mouse0 : KeyCode.Mouse1);
            }
            Assert.False(mod.IsChoking);

            mod.StartChokeAttack(player);
            for (int i = 0; i < 9; i++) TestHost.Press(KeyCode.Mouse0);
            Assert.True(mod.IsChoking);
            TestHost.Press(KeyCode.Mouse0);
            Assert.False(mod.IsChoking);
            // No game time passes during the second choke, so no tick lands and health stays at
            // its earlier 0.5.
            Assert.Equal(0.5f, player.health, 3);
        }

        [Fact]
        public void SlapLowersAMainGripAndEyePokeBlindsOneHalfThenFades()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player player = TestHost.Player;

            Transform thirdSprite = player.hands[2].handSprite.transform;
            Vector3 rest = thirdSprite.localPosition;
            Assert.True(mod.TriggerHandSlapWarning(player));
            Engine.Run(0.3f);
            // At 0.3 s after the warning both main grips are still full; by 0.5 s the weaker one
            // has dropped into 0.6 to 0.8, so the slap lands between.
            Assert.Equal(1f, Math.Min(player.hands[0].GetGripStrengthPercent(), player.hands[1].GetGripStrengthPercent()), 3);
            Engine.Run(0.2f);
            Assert.InRange(Math.Min(player.hands[0].GetGripStrengthPercent(), player.hands[1].GetGripStrengthPercent()), 0.6f, 0.8f);
            // The slap landed about 0.1 s ago; its 0.22 s lunge is still under way 0.08 s later.
            Engine.Run(0.08f);
            Assert.InRange(Math.Abs(thirdSprite.localPosition.x - rest.x), 0.1f, 0.42f);

            Assert.True(mod.TriggerEyePokeWarning(player));
            // The poke is only a warning at first, so no overlay shows until its delay has passed.
            Assert.Empty(BlindImages());
            Engine.Run(0.6f);
            // Exactly one overlay appears, and it is nearly opaque at first.
            Image shown = Assert.Single(BlindImages());
            Assert.True(shown.color.a > 0.9f);
            Engine.Run(3.8f);
            Image fading = Assert.Single(BlindImages());
            // By 4.4 s the overlay is partly transparent, and by 6.4 s it is gone.
            Assert.InRange(fading.color.a, 0.01f, 0.9f);
            Engine.Run(2f);
            Assert.Empty(BlindImages());
        }

        [Fact]
        public void StealTakesAMainItemAndRogueDropThrowsItInFront()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player player = TestHost.Player;
            Item left = TestHost.PickUp(KeyCode.Mouse0, 0);
            Item right = TestHost.PickUp(KeyCode.Mouse1, 1);
            Assert.NotNull(left);
            Assert.NotNull(right);

            Assert.True(mod.TriggerStealWarning(player));
            Engine.Run(0.6f);
            Item stolen = Held(2);
            // Either main item may be taken, but only one: the emptied hand must be the one that
            // held the stolen item, and the other hand keeps its own.
            Assert.True(stolen == left && Held(0) == null && Held(1) == right || stolen == right && Held(1) == null && Held(0) == left);

            Assert.True(mod.TriggerRogueItemDropWarning(player));
            Engine.Run(0.5f);
            // The rogue drop resolves between 0.5 s and 0.7 s after its warning.
            Assert.Same(stolen, Held(2));
            Engine.Run(0.2f);
            Assert.Null(Held(2));
            Item_Object world = stolen.GetDropObject(false);
            Assert.True(world.gameObject.activeInHierarchy);
            Transform cam = player.cam.transform;
            // The item is placed 0.75 in front of the camera and 0.15 below it, within a 0.01
            // tolerance.
            Assert.True((world.transform.position - (cam.position + cam.forward * 0.75f - cam.up * 0.15f)).magnitude < 0.01f);
            Vector3 v = world.GetComponent<Rigidbody>().linearVelocity;
            // Speed times mass must be 4.5, so the throw's impulse is fixed whatever the item's
            // mass, and the velocity must point forward.
            Assert.Equal(4.5f, v.magnitude * world.GetComponent<Rigidbody>().mass, 2);
            Assert.True(Vector3.Dot(v, cam.forward) > 0f);
        }

        [Fact]
        public void BagGrabTakesAPouchItemAndRogueUseUsesIt()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player player = TestHost.Player;
            Inventory.Pouch pouch = Inventory.instance.GetAllPouches()[0];
            // The first pouch starts with two items, so a successful grab leaves exactly one.
            Assert.Equal(2, pouch.pouchItems.Count);

            Assert.True(mod.TriggerBagGrabWarning(player));
            Engine.Run(0.6f);
            Item grabbed = Held(2);
            Assert.NotNull(grabbed);
            Assert.DoesNotContain(grabbed, pouch.pouchItems);
            Assert.Single(pouch.pouchItems);

            HandItem held = player.hands[2].GetHandItem();
            Assert.False(held.used);
            Assert.True(mod.TriggerRogueItemUseWarning(player));
            Engine.Run(0.6f);
            // The rogue use acts on the item the third hand already holds, setting its used flag
            // within 0.6 s.
            Assert.True(held.used);
        }

        [Fact]
        public void ClimbSlipLetsGoAndLocksTheThirdHandForAWhile()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player.Hand third = TestHost.Player.hands[2];
            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            Engine.Frame();
            // Two frames with the grab key down are enough for the third hand to grip the
            // handhold.
            Assert.True(third.IsHolding());

            Assert.True(mod.TriggerBetrayalSlipWarning(TestHost.Player));
            Engine.Run(0.5f);
            Assert.False(third.IsHolding());
            // After the slip the ThirdHand button reads not pressed even though Mouse2 is still
            // held down.
            Assert.False(InputManager.GetButton("ThirdHand").Pressed);

            Input.SetKey(KeyCode.Mouse2, false);
            Engine.Frame();
            Input.SetKey(KeyCode.Mouse2, true);
            // Releasing and pressing again inside the lock is ignored for 1.1 s; after a further
            // 0.3 s off, a fresh press grips once more.
            Engine.Run(1.1f);
            Assert.False(third.IsHolding());
            Input.SetKey(KeyCode.Mouse2, false);
            Engine.Run(0.3f);
            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            Engine.Frame();
            Assert.True(third.IsHolding());
        }

        [Fact]
        public void PendingWarningIsCancelledWhenItsConditionGoesAway()
        {
            ThirdHandPillMod mod = Unlocked();
            ENT_Player player = TestHost.Player;
            TestHost.PickUp(KeyCode.Mouse0, 0);

            Assert.True(mod.TriggerStealWarning(player));
            Input.SetKey(KeyCode.Mouse2, true);
            // The steal needs the third hand free; gripping with it while the warning is pending
            // cancels the steal, so after release and another second the main hand still holds its
            // item.
            Engine.Run(0.2f);
            Assert.True(player.hands[2].IsHolding());
            Input.SetKey(KeyCode.Mouse2, false);
            Engine.Run(1f);
            Assert.NotNull(Held(0));
            Assert.Null(Held(2));

            Assert.True(mod.TriggerEyePokeWarning(player));
            // Pressing Tab twice during the poke warning cancels it as well, and no overlay ever
            // appears.
            TestHost.Press(KeyCode.Tab);
            TestHost.Press(KeyCode.Tab);
            Engine.Run(1f);
            Assert.Empty(BlindImages());
        }

        [Fact]
        public void DirectorPicksNoSlapOrPokeWhileTheThirdHandGripsWithAnItem()
        {
            Unlocked();
            ENT_Player player = TestHost.Player;
            TestHost.PickUp(KeyCode.Mouse0, 0);
            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            TestHost.Press(KeyCode.Mouse3);
            Assert.True(player.hands[2].IsHolding() && Held(2) != null);
            // Low health and seed 1 make the director act within five seconds, while the third
            // hand grips with an item moved into it by Mouse3.
            player.health = 0.1f;
            UnityEngine.Random.InitState(1);
            string log = CapsuleTests.Capture(() => Engine.Run(5f));
            // The director's marker must appear, and the other string checked here must not.
            Assert.Contains("3-я рука", log);
            Assert.DoesNotContain("замахнулась", log);
        }

        [Fact]
        public void WeakHandsAndLowHealthMakeTheDirectorActSooner()
        {
            // With nothing done the director stays idle past the 20 s limit; low health brings it
            // under 8 s, and worn main grips under 16 s.
            Assert.True(SecondsUntilTheDirectorActs(null, 20f) >= 20f);
            Assert.True(SecondsUntilTheDirectorActs(p => p.health = 0.1f, 20f) < 8f);
            Assert.True(SecondsUntilTheDirectorActs(p =>
            {
                // Both main hands cling to the handhold and grab again once it wears their grip out.
                for (int i = 0; i < 2; i++)
                {
                    KeyCode key = KeyCode.Mouse0 + i;
                    // A holding hand keeps its key down; once the grip gives out, a held key is
                    // released for one frame and pressed on the next, making a fresh grab.
                    Input.SetKey(key, p.hands[i].IsHolding() || !Input.GetKey(key));
                }
            }, 20f) < 16f);
        }

        /// <summary>
        /// Seed 7 keeps runs comparable; frames are stepped until the marker shows or the limit
        /// passes, and the console is restored in finally even if a frame throws.
        /// </summary>
        private static float SecondsUntilTheDirectorActs(Action<ENT_Player> eachFrame, float limit)
        {
            Unlocked();
            UnityEngine.Random.InitState(7);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                float start = Time.time;
                while (Time.time - start < limit && !log.ToString().Contains("3-я рука"))
                {
                    eachFrame?.Invoke(TestHost.Player);
                    Engine.Frame();
                }
                // The limit is checked before each frame, so a run in which the director never
                // acts returns at least the limit.
                return Time.time - start;
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
