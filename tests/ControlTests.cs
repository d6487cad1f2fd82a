/*
 * xUnit tests that start a game with chosen settings, drive it with scripted commands, frames and
 * key presses, and check the result in the objects alive in the stub world, in the render settings
 * and in the saved settings file. They cover the green slow-motion tint and its fade-out, the
 * master switch from the menu and from F8, clamping of menu values, clearing on an avatar change,
 * and the state left after the mod stops.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Counts the live objects named SandevistanAfterimagePart; in these tests one step in slow
        /// motion gives one such part per enabled avatar renderer, which is 2 for the test avatar.
        /// </summary>
        private static int PartCount()
        {
            return TestGame.Alive("SandevistanAfterimagePart").Count;
        }

        [Fact]
        public void WorldTint_FadesInGreenInSlowMotionOutAfterAndRestoresTheFog()
        {
            using (TestGame game = new TestGame("SpineFlashV1 = false"))
            {
                game.Run("time 0.5", "frames 10");
                GameObject quad = TestGame.Alive("SandevistanTintOverlay").Single();
                Material material = quad.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.True(quad.activeSelf);
                TestGame.AssertColor(new Color(0.04f, 0.68f, 0.18f, 1f), material.GetColor("_BaseColor"));
                // The overlay's alpha is 0.55 times the Green Tint Strength in effect: 0.8 here,
                // then 0.55 × 0.5 = 0.275 once the menu sets 0.5.
                Assert.Equal(0.55f * 0.8f, material.GetColor("_BaseColor").a, 3);
                game.Run("menu Effects/Green Tint Strength 0.5", "frames 1");
                Assert.Equal(0.55f * 0.5f, material.GetColor("_BaseColor").a, 3);

                // Fog is set to 0.5 while the tint is still up, so the final check shows that the
                // value is replaced by 0.01 once the tint is gone.
                RenderSettings.fogDensity = 0.5f;
                game.Run("time 1", "frames 3");
                // Three frames after time returns to 1, the alpha has begun falling below its full
                // 0.275 but the quad still shows; ten frames more and the quad is hidden.
                Assert.InRange(material.GetColor("_BaseColor").a, 0.01f, 0.27f);
                Assert.True(quad.activeSelf);
                game.Run("frames 10");
                Assert.False(quad.activeSelf);
                Assert.Equal(0.01f, RenderSettings.fogDensity);
            }
        }

        [Fact]
        public void MasterSwitch_MenuAndF8ClearTheGhostsAndTheTint()
        {
            using (TestGame game = new TestGame("SpineFlashV1 = false"))
            {
                game.EnterSlowMotion();
                game.Step();
                GameObject quad = TestGame.Alive("SandevistanTintOverlay").Single();
                Assert.Equal(2, PartCount());

                game.Run("menu Mod Enabled", "frames 5");
                Assert.Equal(0, PartCount());
                Assert.False(quad.activeSelf);
                // Turning the mod off from the menu is written to the settings file at once.
                Assert.Contains("Enabled = false\n", File.ReadAllText(game.SettingsFile));
                game.Step();
                Assert.Equal(0, PartCount());

                // F8 turns the mod back on, so the next step makes both parts again and shows the
                // tint.
                game.Run("key F8", "frames 1");
                game.Step();
                Assert.Equal(2, PartCount());
                Assert.True(quad.activeSelf);
                game.Run("key F8", "frames 5");
                Assert.Equal(0, PartCount());
                Assert.False(quad.activeSelf);
            }
        }

        [Fact]
        public void MasterSwitch_F8DoesNothingWithF8ToggleOff()
        {
            using (TestGame game = new TestGame("F8Toggle = false"))
            {
                game.EnterSlowMotion();
                game.Step();
                // With F8Toggle off, the key leaves the running ghosts and the saved Enabled value
                // as they were.
                game.Run("key F8", "frames 1");
                Assert.Equal(2, PartCount());
                Assert.Contains("Enabled = true\n", File.ReadAllText(game.SettingsFile));
            }
        }

        [Fact]
        public void Menu_FloatOutsideItsRangeIsClampedBeforeItIsSaved()
        {
            using (TestGame game = new TestGame())
            {
                // Out-of-range values are clamped to their limits before they are saved: fade 9
                // becomes 5.0, and spacing 0.1 becomes 0.3.
                game.Run("menu Trail/Fade Time (seconds) 9", "menu Trail/Image Spacing (meters) 0.1");
                string settings = File.ReadAllText(game.SettingsFile);
                Assert.Contains("FadeDurationV3 = 5.0\n", settings);
                Assert.Contains("SpawnDistanceV6 = 0.3\n", settings);
            }
        }

        [Fact]
        public void AvatarChange_ClearsTheGhostsAndTheNextComeFromTheNewAvatar()
        {
            using (TestGame game = new TestGame())
            {
                game.EnterSlowMotion();
                game.Step();
                game.Run("avatar", "frames 25");
                Assert.Contains("Avatar: Avatar2", game.Log);
                Assert.Equal(0, PartCount());
                // The change also removes the mod's afterimage texture along with the parts.
                Assert.DoesNotContain(Object.FindAll<Texture2D>(), t => t.name == "SandevistanAfterimageTex");

                // Disabling the new avatar's second renderer leaves one part per step, so ghosts
                // are built from the new avatar's renderers.
                game.AvatarRenderers()[1].enabled = false;
                game.Step();
                Assert.Equal(1, PartCount());
            }
        }

        [Fact]
        public void Unload_LeavesNothingTheModMadeAndRestoresTheFog()
        {
            using (TestGame game = new TestGame("RimGlowV2 = true", "01 - Test Tone.mp3"))
            {
                game.Run("frames 33");
                game.EnterSlowMotion();
                game.Step();
                RenderSettings.fogDensity = 0.5f;
                // This check makes sure that Sandevistan objects exist before Stop, so the check
                // after Stop proves they were removed.
                Assert.Contains(Object.FindAll<Object>(), o => o.name.StartsWith("Sandevistan"));

                game.Stop();
                Assert.DoesNotContain(Object.FindAll<Object>(), o => o.name.StartsWith("Sandevistan"));
                Assert.Equal(0.01f, RenderSettings.fogDensity);
            }
        }
    }
}
