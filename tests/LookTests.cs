/*
 * xUnit tests of how the ghosts look: palette colours and how they change along the trail and with
 * distance, the rim-glow shell and its blend modes, the shadow lift made on a copy of the avatar's
 * texture, and the fallback material for a shader that cannot blend. Expected colours are worked
 * out by Tinted from the palette colour and compared with the ghost materials found by name.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class LookTests
    {
        /// <summary>
        /// The first colour of the default palette, which the first ghosts take.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.03f, 0.02f, 1f);

        // The body ghost's colour: the avatar's 0.8 grey times the palette colour at Color
        // Strength 0.8, brightened by Ghost glow 0.8 (x1.64).
        private static Color Tinted(Color palette)
        {
            return new Color(Tint(palette.r), Tint(palette.g), Tint(palette.b), 1f);
        }

        private static float Tint(float channel)
        {
            // Colour Strength 0.8 mixes the channel with white as 0.2 + 0.8 × channel; for the red
            // channel 1 this gives 0.8 × 1 × 1.64 = 1.312, and for the green 0.03 it gives 0.8 ×
            // 0.224 × 1.64 ≈ 0.294.
            return 0.8f * (0.2f + 0.8f * channel) * 1.64f;
        }

        private static List<Color> BodyGhostColors()
        {
            return TestGame.Materials("SandevistanGhost").Select(m => m.GetColor("_BaseColor")).ToList();
        }

        [Fact]
        public void Palettes_FirstGhostTakesThePaletteColourAndGlows()
        {
            using (TestGame game = new TestGame())
            {
                game.EnterSlowMotion();
                game.Step();
                TestGame.AssertColor(Tinted(Red), BodyGhostColors().Last());
                // Ghost glow adds 0.4 of the palette colour to the avatar's emission of 0.1 red.
                TestGame.AssertColor(new Color(0.5f, 0.012f, 0.008f, 1f), TestGame.Materials("SandevistanGhost").Last().GetColor("_EmissionColor"));

                // The avatar change and its 25 frames clear the old ghosts, so the next step's
                // ghost takes the first colour of the new palette.
                game.Run("menu Look/Color Palette DavidCyanGreen", "avatar", "frames 25");
                game.Step();
                TestGame.AssertColor(Tinted(new Color(0.05f, 0.95f, 0.90f, 1f)), BodyGhostColors().Last());

                game.Run("menu Look/Color Palette Blackwall", "avatar", "frames 25");
                game.Step();
                TestGame.AssertColor(Tinted(Color.black), BodyGhostColors().Last());
                // The palette is saved by its number, not its name: Blackwall is 2.
                Assert.Contains("ColorPaletteV2 = 2\n", System.IO.File.ReadAllText(game.SettingsFile));
            }
        }

        [Fact]
        public void Palettes_ColoursWalkAlongTheTrailAndDavidShiftsWithDistance()
        {
            using (TestGame game = new TestGame())
            {
                game.EnterSlowMotion();
                for (int i = 0; i < 9; i++) game.Step();
                // The first eight ghosts hold red; the ninth is 1/16 of the way to orange.
                List<Color> colors = BodyGhostColors();
                TestGame.AssertColor(Tinted(Red), colors[7]);
                // Lerp at 1/16 gives red 1, green 0.03 + 0.17 / 16 ≈ 0.041 and blue 0.02 − 0.02 /
                // 16 ≈ 0.019 before tinting.
                TestGame.AssertColor(Tinted(Color.Lerp(Red, new Color(1f, 0.20f, 0f, 1f), 1f / 16f)), colors[8]);

                game.Run("menu Look/Color Palette Blackwall", "avatar", "frames 25");
                for (int i = 0; i < 9; i++) game.Step();
                colors = BodyGhostColors();
                // Along a Blackwall trail only red rises, from ghost 0 through 4 to 8, while green
                // stays the same to two places.
                Assert.True(colors[0].r < colors[4].r && colors[4].r < colors[8].r);
                Assert.Equal(colors[0].g, colors[8].g, 2);

                // At 8 m from where it was made, a David ghost has turned green-cyan.
                game.Run("menu Look/Color Palette DavidCyanGreen", "avatar", "frames 25");
                game.Step();
                game.Run("move 8 0", "frames 1");
                TestGame.AssertColor(Tinted(new Color(0.04f, 0.94f, 0.78f, 1f)), BodyGhostColors()[0]);
            }
        }

        /// <summary>
        /// Blend factors use the engine's BlendMode numbers: One is 1, so additive gives One/One,
        /// while SrcAlpha (5) with OneMinusSrcAlpha (10) gives ordinary alpha blending.
        /// </summary>
        [Theory]
        [InlineData(true, 1f, 1f)]
        [InlineData(false, 5f, 10f)]
        public void RimGlow_EachPartGetsAShellPushedOutAlongItsNormals(bool additive, float srcBlend, float dstBlend)
        {
            // The settings go in as one newline-joined string of several keys.
            using (TestGame game = new TestGame("RimGlowV2 = true\nRimWidth = 0.05\nAdditive = " + (additive ? "true" : "false")))
            {
                game.EnterSlowMotion();
                game.Step();
                List<GameObject> rims = TestGame.Alive("SandevistanAfterimageRim");
                Assert.Equal(2, rims.Count);

                Mesh body = game.AvatarRenderers()[0].sharedMesh;
                Vector3[] vertices = body.vertices;
                Vector3[] normals = body.normals;
                Vector3[] shell = rims[0].GetComponent<MeshFilter>().sharedMesh.vertices;
                // Each shell vertex is the body vertex moved out by RimWidth along its normal:
                // vertex + normal × 0.05, in the same vertex order.
                for (int i = 0; i < vertices.Length; i++) TestGame.AssertNear(vertices[i] + normals[i] * 0.05f, shell[i]);

                Material material = rims[0].GetComponent<MeshRenderer>().sharedMaterial;
                // A _Cull of 1 is CullMode.Front, so the shell draws only its far faces around the
                // body.
                Assert.Equal(1f, material.GetFloat("_Cull"));
                Assert.Equal(srcBlend, material.GetFloat("_SrcBlend"));
                Assert.Equal(dstBlend, material.GetFloat("_DstBlend"));
            }
        }

        [Fact]
        public void ShadowLift_GhostGetsALiftedCopyTheAvatarKeepsItsTextureCutoutsKeepAlpha()
        {
            using (TestGame game = new TestGame())
            {
                Material avatarBody = game.AvatarRenderers()[0].sharedMaterial;
                Texture2D original = (Texture2D)avatarBody.GetTexture("_BaseMap");
                game.EnterSlowMotion();
                game.Step();

                // Lift 0.35: black becomes 89, white stays 255, and alpha is made opaque.
                Texture2D lifted = (Texture2D)TestGame.Materials("SandevistanGhost").Single().GetTexture("_BaseMap");
                Il2CppStructArray<Color32> texels = lifted.GetPixels32();
                // 0.35 × 255 = 89.25, so black reads 89.
                Assert.Equal(new byte[] { 89, 89, 89, 255 }, new[] { texels[0].r, texels[0].g, texels[0].b, texels[0].a });
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, new[] { texels[1].r, texels[1].g, texels[1].b, texels[1].a });
                // The lift works on a copy: the avatar's material keeps the same texture object,
                // and its first texel is still black.
                Assert.Same(original, avatarBody.GetTexture("_BaseMap"));
                Assert.Equal(0, original.GetPixels32()[0].r);

                // A new lift clears the ghosts and the lifted textures; a cut-out keeps its alpha.
                avatarBody.SetFloat("_AlphaClip", 1f);
                // Setting the lift again, even to the same 0.35, destroys the parts and the lifted
                // texture; lifted == null holds because a destroyed object compares equal to null.
                game.Run("menu Look/Shadow Lift 0.35");
                Assert.Empty(TestGame.Alive("SandevistanAfterimagePart"));
                Assert.True(lifted == null);
                game.Run("frames 1");
                game.Step();
                texels = ((Texture2D)TestGame.Materials("SandevistanGhost").Single().GetTexture("_BaseMap")).GetPixels32();
                // The avatar texture's second texel keeps its alpha of 100 once the material is a
                // cut-out, where before the lift made it 255.
                Assert.Equal(100, texels[1].a);
            }
        }

        [Fact]
        public void TransparentFallback_ReplacesAMaterialThatCannotBlendWithATemplateCopy()
        {
            // With no lift the visor's own texture is used, so the fallback's texture can be
            // checked with Assert.Same.
            using (TestGame game = new TestGame("ShadowLiftV1 = 0.0"))
            {
                Material visor = game.AvatarRenderers()[1].sharedMaterial;
                game.EnterSlowMotion();
                game.Step();

                // The visor's Custom/Toon shader cannot blend, so its ghost gets a copy of a URP
                // Unlit template instead: a transparent surface (1), SrcAlpha/OneMinusSrcAlpha
                // blending and the transparent queue 3000.
                Material flat = TestGame.Materials("SandevistanGhostFlat").Single();
                Assert.Equal("Universal Render Pipeline/Unlit", flat.shader.name);
                Assert.Equal(1f, flat.GetFloat("_Surface"));
                Assert.Equal(5f, flat.GetFloat("_SrcBlend"));
                Assert.Equal(10f, flat.GetFloat("_DstBlend"));
                Assert.Equal(3000, flat.renderQueue);
                // The visor's _MainTex is carried over to the template's _BaseMap property.
                Assert.Same(visor.GetTexture("_MainTex"), flat.GetTexture("_BaseMap"));
                // The visor's blue tinted red (the full red channel of the first palette colour).
                Color color = flat.GetColor("_BaseColor");
                Assert.Equal(0.2f * 1.64f, color.r, 3);
                Assert.Equal(0.5f, color.a, 3);
                // The avatar's own visor material keeps its shader; only the ghost uses the
                // replacement.
                Assert.Equal("Custom/Toon", visor.shader.name);
            }
        }
    }
}
