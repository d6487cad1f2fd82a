/*
 * Checks the spine flash overlay: once the GIF frames are loaded, entering slow motion shows a
 * 1000 by 562 texture on the tint quad for about one and a half seconds, then hides it and clears
 * the texture.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class SpineFlashTests
    {
        [Fact]
        public void SpineFlash_PlaysForOneAndAHalfSecondsAtMostOnceInFourSeconds()
        {
            using (TestGame game = new TestGame())
            {
                // The first 32 frames let all 32 GIF frames load before slow motion starts the
                // flash.
                game.Run("frames 32", "time 0.5", "frames 1");
                Assert.Contains("Spine GIF ready (32 frames)", game.Log);
                Assert.Contains("Spine flash started", game.Log);
                game.Run("frames 1", "time 1");
                GameObject quad = TestGame.Alive("SandevistanTintOverlay").Single();
                Material material = quad.GetComponent<MeshRenderer>().sharedMaterial;
                Texture frame = material.GetTexture("_BaseMap");
                Assert.True(quad.activeSelf);
                Assert.Equal(new[] { 1000, 562 }, new[] { frame.width, frame.height });

                // 1.47 s, then 1.52 s after the start.
                game.Run("frames 87");
                Assert.DoesNotContain("Spine flash finished", game.Log);
                Assert.True(quad.activeSelf);
                game.Run("frames 3");
                Assert.Contains("Spine flash finished", game.Log);
                Assert.False(quad.activeSelf);
                // When the flash ends, the texture slot is emptied as well as the quad being
                // hidden.
                Assert.Null(material.GetTexture("_BaseMap"));

                // Leaving and re-entering slow motion within the cooldown starts no second flash.
                game.Run("time 0.5", "frames 2", "time 1", "frames 240");
                Assert.Equal(1, TestGame.Count(game.Log, "Spine flash started"));
                // After the Spine Flash menu item is used, entering slow motion again still starts
                // no second flash.
                game.Run("menu Effects/Spine Flash", "time 0.5", "frames 2");
                Assert.Equal(1, TestGame.Count(game.Log, "Spine flash started"));
            }
        }
    }
}
