/*
 * Checks the capsule item: its world mesh and texture, the pill sprite shown once it is held, the
 * funsummon command with its errors, and the one capsule placed for each machine at start. Console
 * text is caught by swapping Console.Out, while TestHost and Engine start the game and step its
 * frames.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PluginTests
{
    public class CapsuleTests
    {
        /// <summary>
        /// Console.Out is restored in finally, so an action that throws still leaves the console as
        /// it was. Returns all the text written in the meantime.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Compares by distance, not per component: (0.0008, 0.0008, 0) is off by about 0.00113
            // and fails.
            Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");
        }

        private static int Count(string text, string part)
        {
            return text.Split('\n').Count(l => l.Contains(part));
        }

        [Fact]
        public void CapsuleUsesTheObjMeshJpegAndPng()
        {
            TestHost.Start();
            CommandConsole.Execute("funsummon item_capsule");
            Engine.Frame();
            // Capsules placed at start rest near the floor (y 0.14 in the last test), so y above 1
            // singles out the summoned one. Single throws if there are none or several.
            Item_Object capsule = TestHost.Capsules().Single(c => c.transform.position.y > 1f);
            MeshRenderer visual = capsule.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "PillVisual");
            Mesh mesh = visual.GetComponent<MeshFilter>().sharedMesh;

            // The OBJ's corners with x negated, moved so the box from x -2..-1, y -0.5..2.5, z 0..1 centres on zero.
            Vector3[] corners =
            {
                new Vector3(1f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 1f), new Vector3(1f, 0f, 1f),
                new Vector3(1f, 2f, 0f), new Vector3(2f, 2f, 0f), new Vector3(2f, 2f, 1f), new Vector3(1f, 2f, 1f),
                new Vector3(1.5f, 2.5f, 0.5f), new Vector3(1.5f, -0.5f, 0.5f)
            };
            // Trace: corner (1, 0, 0) becomes (0.5, -1, -0.5). All corners then span x -0.5..0.5,
            // y -1.5..1.5 and z -0.5..0.5, which gives the zero centre and the size (1, 3, 1)
            // checked below.
            Vector3[] expected = corners.Select(c => new Vector3(-c.x + 1.5f, c.y - 1f, c.z - 0.5f)).ToArray();
            // Checking both ways makes the two vertex sets match in any order.
            foreach (Vector3 v in mesh.vertices) Assert.Contains(expected, e => (e - v).magnitude < 0.001f);
            foreach (Vector3 e in expected) Assert.Contains(mesh.vertices, v => (e - v).magnitude < 0.001f);
            // Only the first four vertices have a fixed order, corners 0, 1, 5 and 4, which the
            // first six triangle indices use.
            Near(expected[0], mesh.vertices[0]);
            Near(expected[1], mesh.vertices[1]);
            Near(expected[5], mesh.vertices[2]);
            Near(expected[4], mesh.vertices[3]);
            Near(Vector3.zero, mesh.bounds.center);
            Near(new Vector3(1f, 3f, 1f), mesh.bounds.size);

            // Four quads and eight triangles; the first quad 0,1,2,3 fans into (0,2,1) and (0,3,2).
            Assert.Equal(16 * 3, mesh.triangles.Length);
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.triangles.Take(6).ToArray());

            Texture world = visual.sharedMaterial.mainTexture;
            // The world texture is 16 by 8 and the held sprite's is 8 by 16, so the sizes tell the
            // two images apart.
            Assert.Equal(16, world.width);
            Assert.Equal(8, world.height);

            TestHost.Press(KeyCode.Mouse0);
            HandItem held = TestHost.Player.hands[0].GetHandItem();
            Assert.NotNull(held);
            SpriteRenderer pill = held.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "PillSprite");
            Assert.True(pill.enabled && pill.gameObject.activeInHierarchy);
            Assert.Equal(8, pill.sprite.texture.width);
            Assert.Equal(16, pill.sprite.texture.height);
            // Pixel (4, 8) lies in the middle of the texture and must be opaque.
            Assert.Equal(1f, pill.sprite.texture.GetPixel(4, 8).a);
        }

        [Fact]
        public void FunsummonSpawnsInFrontOfTheCameraAndReportsErrors()
        {
            TestHost.Start();
            Item_Object[] before = TestHost.Capsules();
            // The summon point is 1.2 units along the main camera's forward from its position,
            // taken before any command runs.
            Vector3 expected = Camera.main.transform.position + Camera.main.transform.forward * 1.2f;

            string output = Capture(() =>
            {
                CommandConsole.Execute("funsummon");
                CommandConsole.Execute("funsummon nothing");
                CommandConsole.Execute("funsummon item_capsule");
                // Names match regardless of case, so this prints the second success line counted
                // below.
                CommandConsole.Execute("FUNSUMMON ITEM_CAPSULE");
                Engine.Frame();
            });

            Assert.Contains("Usage: Funsummon <item_capsule>", output);
            Assert.Contains("Unknown item 'nothing'. Available: item_capsule", output);
            Assert.Equal(2, Count(output, "Summoned item_capsule!"));
            // Only one capsule spawns in a frame.
            Item_Object summoned = TestHost.Capsules().Except(before).Single();
            Assert.True(summoned.gameObject.activeInHierarchy);
            Near(expected, summoned.transform.position);

            // On the main menu, summoning is refused and no capsule remains, including the one
            // summoned above.
            SceneManager.LoadScene("Main-Menu", LoadSceneMode.Single);
            Engine.Frame();
            output = Capture(() => CommandConsole.Execute("funsummon item_capsule"));
            Assert.Contains("Cannot summon item_capsule right now (load into a level first).", output);
            Assert.DoesNotContain("Summoned", output);
            Assert.Empty(TestHost.Capsules());
        }

        [Fact]
        public void EachMachineGetsOneCapsuleOnTheFloor()
        {
            // Startup runs inside Capture so that its placement messages are counted.
            string output = Capture(() =>
            {
                TestHost.Start();
                // An office computer with an inactive OS child must get no capsule, unlike the
                // four machines checked below.
                GameObject office = new GameObject("OfficeComputer");
                office.transform.position = new Vector3(6f, 0f, 6f);
                GameObject os = new GameObject("OS");
                os.SetActive(false);
                os.transform.SetParent(office.transform, false);
                OS_Manager manager = os.AddComponent<OS_Manager>();
                manager.apps.Add(new OS_Manager.Application { id = "app_mail" });
                OS_Computer_Interface computer = office.AddComponent<OS_Computer_Interface>();
                computer.managerPrefab = manager;
                computer.desktopData = new OS_DesktopData { id = "desktop_office", diskName = "mail" };
                Engine.Run(1.5f);
            });

            foreach (string machine in new[] { "'PerkTerminal'", "'VendingMachine'", "'RoachTrader'", "'RationVendor'" })
            {
                Assert.Equal(1, Count(output, machine));
            }
            Assert.Equal(0, Count(output, "'OfficeComputer'"));
            Item_Object[] capsules = TestHost.Capsules();
            Assert.Equal(4, capsules.Length);
            foreach (Item_Object capsule in capsules)
            {
                // All four capsules rest at height 0.14, to three decimals, and at x below 3, away
                // from the computer at x 6.
                Assert.Equal(0.14f, capsule.transform.position.y, 3);
                Assert.True(capsule.transform.position.x < 3f);
            }

            // Running on prints no [PillMod] line and adds no capsule, so placement happens only
            // once.
            output = Capture(() => Engine.Run(5f));
            Assert.Equal(0, Count(output, "[PillMod]"));
            Assert.Equal(4, TestHost.Capsules().Length);
        }
    }
}
