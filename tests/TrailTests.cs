/*
 * Checks the afterimage trail through the example host: each one-metre step in slow motion leaves
 * one ghost part per usable avatar renderer, and the tests check where those parts stand and how
 * big they are, how they fade, the spawn threshold and interval, the ghost count limit and which
 * renderers are skipped. Settings passed to TestGame go into the preferences file before the mod
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class TrailTests
    {
        /// <summary>
        /// Each live ghost part is a GameObject with this name, one for each renderer per spawn.
        /// </summary>
        private static List<GameObject> Parts()
        {
            return TestGame.Alive("SandevistanAfterimagePart");
        }

        [Fact]
        public void Trail_SpawnsOnePartPerRendererAQuarterMetreBehindTheMovement()
        {
            using (TestGame game = new TestGame())
            {
                game.EnterSlowMotion();
                game.Step();

                // The body and the visor stand at x = 1 now; their ghosts stand 0.25 m back.
                List<GameObject> parts = Parts();
                Assert.Equal(2, parts.Count);
                // The body stands at (1, 1, 0) after the step and the visor at (1, 1.6, 0.1), so
                // only x moves back by 0.25.
                TestGame.AssertNear(new Vector3(0.75f, 1f, 0f), parts[0].transform.position);
                TestGame.AssertNear(new Vector3(0.75f, 1.6f, 0.1f), parts[1].transform.position);
                // Rim objects do not appear with the default settings.
                Assert.Empty(TestGame.Alive("SandevistanAfterimageRim"));
            }
        }

        [Fact]
        public void Trail_GhostOfAScaledAvatarHasTheBodysSize()
        {
            using (TestGame game = new TestGame())
            {
                // The scale is set before slow motion, so the first snapshot already sees the
                // scaled avatar.
                game.Host.Avatar.transform.localScale = new Vector3(2f, 2f, 2f);
                game.EnterSlowMotion();
                game.Step();

                // The 20 cm body box is 40 cm wide at scale 2, live and in its ghost.
                GameObject part = Parts()[0];
                // The largest vertex x times the transform's x scale gives the world half-width
                // whether the scale ends up in the mesh or in the transform: 0.2 m half of a 0.4 m
                // box.
                float halfWidth = part.GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.x) * part.transform.localScale.x;
                Assert.Equal(0.2f, halfWidth, 3);
            }
        }

        [Fact]
        public void Trail_NoGhostAtTheThresholdForAShortStepOrWithinTheSpawnInterval()
        {
            using (TestGame game = new TestGame("SpawnIntervalV2 = 1.0"))
            {
                // Time scale 0.92 does not count as slow motion, so this step spawns nothing.
                game.Run("time 0.92", "frames 1");
                game.Step();
                Assert.Empty(Parts());

                // In slow motion a 0.6 m step is too short to spawn, while the following 1 m step
                // spawns the body and visor parts.
                game.Run("time 0.5", "frames 1", "move 0.6 0", "frames 1");
                Assert.Empty(Parts());
                game.Step();
                Assert.Equal(2, Parts().Count);

                // The next step waits for the interval of 1 s, then spawns.
                game.Step();
                Assert.Equal(2, Parts().Count);
                game.Run("frames 60");
                Assert.Equal(4, Parts().Count);
            }
        }

        [Fact]
        public void Trail_GhostIsTransparentFadesOverFadeTimeAndIsThenDestroyed()
        {
            using (TestGame game = new TestGame())
            {
                game.EnterSlowMotion();
                game.Step();
                Material body = TestGame.Materials("SandevistanGhost").Single();
                // A surface value of 1 and render queue 3000 are URP's transparent settings.
                Assert.Equal(1f, body.GetFloat("_Surface"));
                Assert.Equal(3000, body.renderQueue);
                // Afterimage Opacity 0.5 at spawn, half of it halfway through the 2 s.
                Assert.Equal(0.5f, body.GetColor("_BaseColor").a, 3);
                game.Run("frames 60");
                Assert.Equal(0.25f, body.GetColor("_BaseColor").a, 2);

                // After 121 frames in all, the fade time has run out and both the parts and their
                // material are destroyed; a destroyed material compares equal to null.
                game.Run("frames 61");
                Assert.Empty(Parts());
                Assert.True(body == null);
            }
        }

        [Fact]
        public void Trail_GhostCountKeepsTheNewest()
        {
            // With three steps and a limit of two, the ghosts of the first step must be removed.
            using (TestGame game = new TestGame("GhostCountV3 = 2"))
            {
                game.EnterSlowMotion();
                game.Step();
                game.Step();
                game.Step();

                // Ghosts were made at x = 0.75, 1.75 and 2.75; the oldest went.
                List<double> xs = Parts().Select(p => Math.Round(p.transform.position.x, 3)).Distinct().ToList();
                Assert.Equal(new[] { 1.75, 2.75 }, xs);
            }
        }

        [Fact]
        public void Trail_SkipsDisabledRenderersAndMeshesUnderTwelveVertices()
        {
            using (TestGame game = new TestGame())
            {
                SkinnedMeshRenderer[] renderers = game.AvatarRenderers();
                // Only the body remains enabled, so a step makes exactly one part.
                renderers[1].enabled = false;
                game.EnterSlowMotion();
                game.Step();
                Assert.Single(Parts());

                // An 11-vertex mesh falls below the twelve-vertex minimum, so the second step adds
                // no part; the one still counted is the first step's ghost, and the log reports an
                // empty snapshot.
                Mesh tiny = new Mesh();
                tiny.vertices = new Vector3[11];
                renderers[0].sharedMesh = tiny;
                game.Step();
                Assert.Single(Parts());
                Assert.Contains("Snapshot produced 0 mesh parts.", game.Log);
            }
        }
    }
}
