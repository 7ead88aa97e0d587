/*
 * Checks the overlays that draw the unlocked third hand as two half sprites under its hand sprite.
 * Their names follow the right hand's pose and hand 0's cosmetic swaps. Their rects split the pose
 * sprite 52 to 48, with pivots that share one origin. They hide once the hand holds an item, and
 * their copied materials carry the third hand's stamina.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PluginTests
{
    public class ChimeraTests
    {
        /// <summary>
        /// Transform.Find gives null for a missing child, so GetComponent then throws and the test
        /// fails.
        /// </summary>
        private static SpriteRenderer Overlay(string side) =>
            TestHost.Player.hands[2].handSprite.transform.Find("ThirdHand_Chimera" + side + "Half").GetComponent<SpriteRenderer>();

        private static Sprite MakeSprite(string name, int width, int height, Rect rect, Vector2 pivot)
        {
            // Only the blank texture's size, the rect and the pivot fraction matter to the split.
            Sprite sprite = Sprite.Create(new Texture2D(width, height, TextureFormat.RGBA32, false), rect, pivot, 100f);
            sprite.name = name;
            return sprite;
        }

        [Fact]
        public void UnlockedThirdHandIsDrawnFromUprightHalvesUntilItHoldsAnItem()
        {
            TestHost.Start();
            TestHost.Unlock();
            ENT_Player.Hand third = TestHost.Player.hands[2];
            Assert.True(Overlay("Left").enabled && Overlay("Right").enabled);
            Assert.Equal("HND_B1A2_LeftHalf", Overlay("Left").sprite.name);
            Assert.Equal("HND_GLV_B1A2_RightHalf", Overlay("Right").sprite.name);
            Assert.Equal("HND_B1A1", third.handSprite.sprite.name);
            // While the halves show, the third hand's own sprite and foreground are fully
            // transparent.
            Assert.Equal(0f, third.handSprite.color.a);
            Assert.Equal(0f, third.handForegroundSprite.color.a);

            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            Assert.Equal("HND_B1A3_LeftHalf", Overlay("Left").sprite.name);
            Assert.Equal("HND_GLV_B1A3_RightHalf", Overlay("Right").sprite.name);
            Input.SetKey(KeyCode.Mouse2, false);
            Engine.Frame();

            TestHost.PickUp(KeyCode.Mouse2, 2);
            Assert.NotNull(third.GetHandItem());
            Assert.False(Overlay("Left").enabled || Overlay("Right").enabled);
            // While holding an item, the third hand shares the right hand's single cosmetic object
            // and shows its gloved sprite opaque.
            Assert.Same(TestHost.Player.hands[1].currentCosmetics[0], Assert.Single(third.currentCosmetics));
            Assert.Equal("HND_GLV_B1A1", third.handSprite.sprite.name);
            Assert.Equal(1f, third.handSprite.color.a);
        }

        [Fact]
        public void HalvesSplitTheRect52To48WithPivotsThatLineUp()
        {
            TestHost.Start();
            ENT_Player.Hand right = TestHost.Player.hands[1];
            // Trace: the 100-wide rect at x 10 splits into 52 at x 10 and 48 at x 62. Pivot (0.5,
            // 0.25) is (50, 10) pixels, so the origin is (60, 15); the left half therefore needs
            // pivot (50, 10) and the right half (-2, 10).
            Sprite wide = MakeSprite("HND_B1A2", 120, 50, new Rect(10f, 5f, 100f, 40f), new Vector2(0.5f, 0.25f));
            right.handPoses.Find(p => p.name == "open").sprite = wide;
            // Cleared so that no cosmetic swap replaces the open pose sprite before it is split.
            right.currentCosmetics.Clear();
            TestHost.Unlock();

            Sprite left = Overlay("Left").sprite;
            Sprite rightHalf = Overlay("Right").sprite;
            Assert.Same(wide.texture, left.texture);
            Assert.Same(wide.texture, rightHalf.texture);
            Assert.Equal(new Rect(10f, 5f, 52f, 40f), left.rect);
            Assert.Equal(new Rect(62f, 5f, 48f, 40f), rightHalf.rect);
            Assert.Equal(wide.pixelsPerUnit, rightHalf.pixelsPerUnit);
            Vector2 origin = new Vector2(wide.rect.x, wide.rect.y) + wide.pivot;
            foreach (Sprite half in new[] { left, rightHalf })
            {
                Vector2 halfOrigin = new Vector2(half.rect.x, half.rect.y) + half.pivot;
                Assert.Equal(origin.x, halfOrigin.x, 3);
                Assert.Equal(origin.y, halfOrigin.y, 3);
            }
        }

        [Fact]
        public void LeftHalfComesFromTheLeftHandsSwapAndTheGrabKeyAloneClosesTheHand()
        {
            TestHost.Start();
            Cosmetic_HandItem cosmetic = new Cosmetic_HandItem { cosmeticName = "Paint" };
            // The swap added second, with last argument 0, is the one expected on the left half.
            cosmetic.AddSwap("HND_B1A2", MakeSprite("HND_PNT_Other", 16, 16, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f)), 1);
            cosmetic.AddSwap("HND_B1A2", MakeSprite("HND_PNT_Left", 16, 16, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f)), 0);
            TestHost.Player.hands[0].currentCosmetics = new List<Cosmetic_HandItem> { cosmetic };
            // With the first handhold found removed, the key press below leaves the third hand not
            // holding, yet the halves still switch to A3.
            Object.Destroy(Object.FindObjectsByType<CL_Handhold>(FindObjectsSortMode.None)[0].gameObject);
            TestHost.Unlock();
            Assert.Equal("HND_PNT_Left_LeftHalf", Overlay("Left").sprite.name);
            Assert.Equal("HND_GLV_B1A2_RightHalf", Overlay("Right").sprite.name);

            Input.SetKey(KeyCode.Mouse2, true);
            Engine.Frame();
            Assert.False(TestHost.Player.hands[2].IsHolding());
            Assert.Equal("HND_B1A3_LeftHalf", Overlay("Left").sprite.name);
            Assert.Equal("HND_GLV_B1A3_RightHalf", Overlay("Right").sprite.name);
        }

        [Fact]
        public void OverlayMaterialsAreCopiesCarryingTheThirdHandsStamina()
        {
            TestHost.Start();
            TestHost.Unlock();
            ENT_Player.Hand[] hands = TestHost.Player.hands;
            Input.SetKey(KeyCode.Mouse2, true);
            // Running with the key held makes the third hand grip and drains its stamina past
            // 0.05.
            Engine.Run(1f);
            Assert.True(hands[2].IsHolding());

            float drained = hands[2].handSprite.sharedMaterial.GetFloat("_StaminaAmount");
            Assert.True(drained > 0.05f);
            foreach (SpriteRenderer overlay in new[] { Overlay("Left"), Overlay("Right") })
            {
                Material mat = overlay.sharedMaterial;
                // Each overlay's material is its own, not any hand's, yet its stamina values equal
                // hand 2's; hands 0 and 1 stay at zero.
                Assert.NotSame(hands[0].handSprite.sharedMaterial, mat);
                Assert.NotSame(hands[1].handSprite.sharedMaterial, mat);
                Assert.NotSame(hands[2].handSprite.sharedMaterial, mat);
                Assert.Equal(drained, mat.GetFloat("_StaminaAmount"));
                Assert.Equal(hands[2].handSprite.sharedMaterial.GetColor("_StaminaColor"), mat.GetColor("_StaminaColor"));
            }
            Assert.Equal(0f, hands[0].handSprite.sharedMaterial.GetFloat("_StaminaAmount"));
            Assert.Equal(0f, hands[1].handSprite.sharedMaterial.GetFloat("_StaminaAmount"));
        }
    }
}
