/*
 * Turns slow motion into a visual and audio effect: while Time.timeScale is below a threshold,
 * baked copies of the player avatar's skinned meshes become tinted afterimages that fade out,
 * quads attached to each camera tint the view green or play an animated flash, and an mp3 loops.
 * OnUpdate drives all of it each frame. It ages existing ghosts, builds flash frames one at a
 * time, updates music, rescans the avatar and cameras every 0.4 s, and spawns a snapshot once the
 * timer and the distance moved allow. MelonPreferences entries, changed through BoneMenu or F8,
 * are read fresh where used, and OnDeinitializeMelon releases what was created.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

[assembly: MelonInfo(typeof(SandevistanAfterimage.Main), "Sandevistan Afterimage", "1.0.32-experimental", null)]

namespace SandevistanAfterimage
{
    /// <summary>
    /// State lives in instance fields that persist across frames. Every Unity object the mod
    /// creates is tracked in snapshots, tintOverlays, ownedTextures, the frame lists or the
    /// template fields so it can be destroyed explicitly.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// Entries are read where they are used rather than copied into fields, so a BoneMenu or F8
        /// change takes effect on the next frame. Most float values are clamped again at the point
        /// of use, whatever is stored.
        /// </summary>
        private MelonPreferences_Category prefs;
        private MelonPreferences_Entry<bool> enabledPref;
        private MelonPreferences_Entry<bool> slowMoPref;
        private MelonPreferences_Entry<float> thresholdPref;
        private MelonPreferences_Entry<int> ghostCountPref;
        private MelonPreferences_Entry<int> palettePref;
        private MelonPreferences_Entry<float> spawnIntervalPref;
        private MelonPreferences_Entry<float> fadeDurationPref;
        private MelonPreferences_Entry<float> alphaPref;
        private MelonPreferences_Entry<float> textureTintPref;
        private MelonPreferences_Entry<float> glowPref;
        private MelonPreferences_Entry<float> shadowLiftPref;
        private MelonPreferences_Entry<float> opacityPref;
        private MelonPreferences_Entry<bool> spineFlashPref;
        private MelonPreferences_Entry<string> songFilePref;
        private MelonPreferences_Entry<float> musicVolumePref;
        private MelonPreferences_Entry<bool> movementOnlyPref;
        private MelonPreferences_Entry<float> spawnDistancePref;
        private MelonPreferences_Entry<bool> rimPref;
        private MelonPreferences_Entry<float> rimWidthPref;
        private MelonPreferences_Entry<bool> additivePref;
        private MelonPreferences_Entry<bool> worldTintPref;
        private MelonPreferences_Entry<float> worldTintStrengthPref;
        private MelonPreferences_Entry<bool> debugPref;
        private MelonPreferences_Entry<bool> hotkeyPref;

        /// <summary>
        /// Kept in creation order, oldest first. TrimSnapshots relies on that order to drop ghosts
        /// from index 0.
        /// </summary>
        private readonly List<GhostSnapshot> snapshots = new List<GhostSnapshot>();
        /// <summary>
        /// Skinned renderers under the current avatar, inactive ones included. The array is rebuilt
        /// only when the avatar object itself changes.
        /// </summary>
        private SkinnedMeshRenderer[] avatarRenderers = new SkinnedMeshRenderer[0];
        /// <summary>
        /// Counts snapshots since the last avatar change and sets the ramp position in
        /// GetCyberpsychoColor and GetBlackwallColor.
        /// </summary>
        private int nextColorIndex;
        private GameObject avatarObject;
        /// <summary>
        /// Where the last snapshot was taken. Distance from here gates the next spawn when Movement
        /// only is on.
        /// </summary>
        private Vector3 lastSpawnPosition;
        /// <summary>
        /// Kept between spawns so that a snapshot taken while standing still still has a direction
        /// to drift from.
        /// </summary>
        private Vector3 lastMovementDirection = Vector3.forward;
        /// <summary>
        /// Counts down in unscaled seconds, so the spawn pace does not slow along with the game's
        /// timeScale.
        /// </summary>
        private float spawnTimer;
        /// <summary>
        /// Throttles RefreshAvatar and RefreshTintCameras to one call every 0.4 unscaled seconds.
        /// </summary>
        private float scanTimer;
        /// <summary>
        /// Slow-motion state of the previous frame. The false-to-true edge resets the spawn origin
        /// and triggers the flash.
        /// </summary>
        private bool wasSlow;
        /// <summary>
        /// Last seen value of enabledPref, so OnUpdate can run the teardown once when the value
        /// changes from any source.
        /// </summary>
        private bool lastEnabled;
        private bool announcedAvatar;
        /// <summary>
        /// Shared base material for clones and rim materials. It is created lazily by
        /// EnsureGhostTemplate and destroyed only in OnDeinitializeMelon.
        /// </summary>
        private Material ghostMaterialTemplate;
        /// <summary>
        /// True when the template shader exposes _SrcBlend and _DstBlend. Additive rim blending and
        /// the premultiplied colors in Compose depend on it.
        /// </summary>
        private bool blendControllable;
        /// <summary>
        /// Limits the "cannot be tinted" warning to once per look-cache lifetime. ClearLookCaches
        /// re-arms it.
        /// </summary>
        private bool loggedNoTintProperty;
        /// <summary>
        /// Lifted copies keyed by source texture ID plus flag bits. A failed lift is stored as
        /// null, so it is not retried until the cache is cleared.
        /// </summary>
        private readonly Dictionary<int, Texture> liftedTextureCache = new Dictionary<int, Texture>();
        /// <summary>
        /// Every Texture2D created by GetLiftedTexture, kept so that ClearLookCaches can destroy
        /// them.
        /// </summary>
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        /// <summary>
        /// One entry per camera the overlays were attached to, pruned when its camera or quad is
        /// destroyed.
        /// </summary>
        private readonly List<TintOverlay> tintOverlays = new List<TintOverlay>();
        private float edgeFade;
        private Vector3 lastSpeedPos;
        /// <summary>
        /// Smoothed horizontal avatar speed in m/s, computed in OnUpdate and read by SetEdgeBlur.
        /// </summary>
        private float smoothSpeed;
        /// <summary>
        /// Colors for the David palette. ApplySnapshotColors blends between them according to how
        /// far the avatar has moved from a ghost's origin.
        /// </summary>
        private static readonly Color BodyNear = new Color(0.05f, 0.95f, 0.90f, 1f);
        private static readonly Color BodyFar = new Color(0.02f, 0.50f, 0.40f, 1f);
        private static readonly Color RimNear = new Color(0.55f, 1f, 0.95f, 1f);
        private static readonly Color RimFar = new Color(0.05f, 0.85f, 0.65f, 1f);
        private static readonly Color BodyGreenCyanNear = new Color(0.04f, 0.94f, 0.78f, 1f);
        private static readonly Color BodyGreenCyanFar = new Color(0.02f, 0.58f, 0.36f, 1f);
        private static readonly Color RimGreenCyanNear = new Color(0.42f, 1f, 0.82f, 1f);
        private static readonly Color RimGreenCyanFar = new Color(0.04f, 0.88f, 0.54f, 1f);
        /// <summary>
        /// Peak of the Blackwall pulse. GetBlackwallColor lerps from black toward it.
        /// </summary>
        private static readonly Color BlackwallRed = new Color(1f, 0.015f, 0.01f, 1f);
        /// <summary>
        /// Base RGB of the green overlay. The alpha is always supplied separately by the code that
        /// sets the color.
        /// </summary>
        private static readonly Color TintColor = new Color(0.04f, 0.68f, 0.18f, 1f);
        /// <summary>
        /// An ordered hue ramp. GetCyberpsychoColor walks it forward and then back, so the first
        /// and last entries are the turn-around points.
        /// </summary>
        private static readonly Color[] CyberpsychoColors = new Color[]
        {
            new Color(1f, 0.03f, 0.02f, 1f),
            new Color(1f, 0.20f, 0.00f, 1f),
            new Color(1f, 0.43f, 0.00f, 1f),
            new Color(1f, 0.68f, 0.00f, 1f),
            new Color(1f, 0.94f, 0.00f, 1f),
            new Color(0.68f, 1f, 0.00f, 1f),
            new Color(0.12f, 1f, 0.02f, 1f),
            new Color(0.00f, 1f, 0.35f, 1f),
            new Color(0.00f, 1f, 0.78f, 1f),
            new Color(0.00f, 0.82f, 1f, 1f),
            new Color(0.00f, 0.48f, 1f, 1f),
            new Color(0.04f, 0.20f, 1f, 1f),
            new Color(0.16f, 0.08f, 0.82f, 1f),
            new Color(0.34f, 0.10f, 0.72f, 1f)
        };

        /// <summary>
        /// Texture slot names tried in this order. CloneOriginalMaterial lifts every slot present,
        /// while BuildTransparentFallback takes only the first non-null texture.
        /// </summary>
        private static readonly string[] TextureProps = new string[]
        {
            "_BaseMap", "_MainTex", "_BaseColorMap", "_Albedo", "_AlbedoMap", "_Diffuse",
            "_DiffuseMap", "_ColorMap"
        };

        /// <summary>
        /// Color slots whose original values are recorded and then multiplied by the palette tint.
        /// BuildTransparentFallback copies only the first one present.
        /// </summary>
        private static readonly string[] ColorProps = new string[]
        {
            "_BaseColor", "_Color", "_Tint", "_TintColor", "_MainColor"
        };

        /// <summary>
        /// Set of quads parented to one camera. quad carries the green tint and, during a flash,
        /// the frame textures; edgeQuad carries the vignette. spineFrame remembers which frame
        /// texture is assigned so it is swapped only on change, with -1 meaning none.
        /// </summary>
        private class TintOverlay
        {
            public Camera camera;
            public GameObject quad;
            public Material material;
            public GameObject edgeQuad;
            public Material edgeMaterial;
            public GameObject spineQuad;
            public Material spineMaterial;
            public int spineFrame = -1;
        }

        /// <summary>
        /// One afterimage. created and lifetime, in realtimeSinceStartup seconds, give its fade
        /// progress, and origin is the avatar position at capture. bodyByKey maps an original
        /// material's instance ID to its clone, so a repeated material shares one clone.
        /// </summary>
        private class GhostSnapshot
        {
            public float created;
            public float lifetime;
            public Vector3 origin;
            public readonly List<BodyMat> bodyMaterials = new List<BodyMat>();
            public readonly Dictionary<int, Material> bodyByKey = new Dictionary<int, Material>();
            public readonly List<GhostPart> parts = new List<GhostPart>();
            public Material shellMaterial;
            public Color paletteColor;
            public PaletteMode palette;
            public bool mini;
            /// <summary>
            /// Multiplies every alpha in ApplySnapshotColors; 1 leaves the fade unchanged.
            /// </summary>
            public float flicker = 1f;
            public int dissolveState = -1;
            public float glitchNext;
            public float nextEvent;
            public GhostSnapshot(float createdTime, float life, Vector3 originPosition, Material shell, Color paletteColorValue, PaletteMode paletteMode)
            {
                created = createdTime;
                lifetime = life;
                origin = originPosition;
                shellMaterial = shell;
                paletteColor = paletteColorValue;
                palette = paletteMode;
            }
        }

        /// <summary>
        /// A cloned material plus the values read from it when it was cloned. ApplySnapshotColors
        /// always starts from baseColors and baseEmission, so the tint never compounds from frame
        /// to frame. alphaCapable says whether the clone blends by alpha and can therefore fade.
        /// </summary>
        private class BodyMat
        {
            public readonly Material material;
            public readonly bool alphaCapable;
            public bool hasEmission;
            public bool cutout;
            public readonly List<string> colorProps = new List<string>();
            public readonly List<Color> baseColors = new List<Color>();
            public Color baseEmission = Color.black;
            public readonly List<string> texProps = new List<string>();
            public readonly List<Texture> origTextures = new List<Texture>();
            public BodyMat(Material mat, bool alpha) { material = mat; alphaCapable = alpha; }
        }

        /// <summary>
        /// Objects and meshes created for one source renderer. DestroySnapshot destroys each one
        /// that is non-null. The base positions and scales record the transforms just after
        /// spawning.
        /// </summary>
        private class GhostPart
        {
            public readonly GameObject bodyObject;
            public readonly GameObject shellObject;
            public readonly Mesh mesh;
            public readonly Mesh shellMesh;
            public readonly GameObject overlayObject;
            public readonly Mesh overlayMesh;
            public Vector3 baseBodyPos;
            public Vector3 baseBodyScale;
            public Vector3 baseShellPos;
            public Vector3 baseShellScale;
            public GhostPart(GameObject body, GameObject shell, Mesh meshValue, Mesh shellMeshValue,
                GameObject overlay, Mesh overlayMeshValue)
            {
                overlayObject = overlay;
                overlayMesh = overlayMeshValue;
                bodyObject = body;
                shellObject = shell;
                mesh = meshValue;
                shellMesh = shellMeshValue;
            }
        }

        /// <summary>
        /// Registers preferences, discovers music, then builds the BoneMenu pages. The menu comes
        /// after RefreshMusicFiles because the Songs page lists only the tracks found at this
        /// moment. Music and menu setup each have their own try, so a failure in one leaves the
        /// rest working.
        /// </summary>
        public override void OnInitializeMelon()
        {
            prefs = MelonPreferences.CreateCategory("SandevistanAfterimage", "Sandevistan Afterimage");
            enabledPref = prefs.CreateEntry("Enabled", true, "Enabled", "Master switch.");
            slowMoPref = prefs.CreateEntry("TriggerOnSlowMotion", true, "Trigger on slow motion",
                "Activate when Time.timeScale is below threshold (Quicksilver compatible).");
            thresholdPref = prefs.CreateEntry("SlowMotionThreshold", 0.92f, "Slow-motion threshold",
                "Below this timeScale the effect runs.");
            ghostCountPref = prefs.CreateEntry("GhostCountV3", 48, "Ghost count",
                "Maximum simultaneous afterimages; lower this if performance drops.");
            // Stored as an integer. Wherever a palette is chosen, 0 maps to David, 2 to Blackwall
            // and any other number to Cyberpsycho.
            palettePref = prefs.CreateEntry("ColorPaletteV2", 1, "Color palette",
                "0 = David cyan-to-green-cyan, 1 = Cyberpsycho spectrum, 2 = Blackwall black-to-red.");
            spawnIntervalPref = prefs.CreateEntry("SpawnIntervalV2", 0.008f, "Min spawn interval",
                "Minimum unscaled seconds between snapshots.");
            fadeDurationPref = prefs.CreateEntry("FadeDurationV3", 2.0f, "Fade Time",
                "Total unscaled seconds each afterimage takes to fade from full intensity to invisible (0.5–5 seconds).");
            alphaPref = prefs.CreateEntry("Alpha", 0.62f, "Alpha", "Starting intensity of the afterimage outline.");
            textureTintPref = prefs.CreateEntry("ColorStrengthV3", 0.8f, "Color strength",
                "How strongly the palette color tints the avatar copies (0 = original avatar colors, 1 = fully palette-colored).");
            glowPref = prefs.CreateEntry("GhostGlowV3", 0.8f, "Ghost glow",
                "Brightness boost of the tinted ghosts so they stay vivid on dark armor (0 = none, 1.5 = strong).");
            shadowLiftPref = prefs.CreateEntry("ShadowLiftV1", 0.35f, "Shadow lift",
                "Raises the black/grey parts of the avatar so they become a darker shade of the palette color instead of staying black (0 = off, 0.6 = very light).");
            opacityPref = prefs.CreateEntry("GhostOpacityV1", 0.5f, "Afterimage opacity",
                "How see-through the afterimages are at spawn (0.1 = very faint, 1 = solid). They fade out smoothly from this value.");
            spineFlashPref = prefs.CreateEntry("SpineFlashV1", true, "Spine flash",
                "Plays a neon ribcage/spine X-ray flash across your view when slow motion starts.");
            // Holds an empty string for off, the literal *random*, or a bare mp3 file name that
            // IndexOfSong matches case-insensitively.
            songFilePref = prefs.CreateEntry("MusicFileV3", "*random*", "Music file",
                "Empty = off, *random* = random, otherwise the mp3 file name. Plays during slow motion; mp3 files go in UserData/SandevistanAfterimage/Music.");
            musicVolumePref = prefs.CreateEntry("MusicVolumeV1", 0.5f, "Music volume",
                "Volume of the slow-motion music (0-1).");
            movementOnlyPref = prefs.CreateEntry("MovementOnly", true, "Movement only", "Only spawn after moving SpawnDistance.");
            spawnDistancePref = prefs.CreateEntry("SpawnDistanceV6", 0.65f, "Image spacing",
                "Meters between afterimages (0.30–1.00); larger values create more space.");
            rimPref = prefs.CreateEntry("RimGlowV2", false, "Rim glow", "Bright inverted-hull outline.");
            rimWidthPref = prefs.CreateEntry("RimWidth", 0.022f, "Rim width", "Outline thickness in meters.");
            additivePref = prefs.CreateEntry("Additive", true, "Additive glow", "Additive blending for brighter overlaps.");
            worldTintPref = prefs.CreateEntry("WorldTint", true, "World green tint",
                "Full-screen green overlay + ambient while slow-mo is active.");
            worldTintStrengthPref = prefs.CreateEntry("WorldTintStrengthV4", 0.8f, "World tint strength",
                "0 = off, 1 = heavy green. Affects only your view.");
            debugPref = prefs.CreateEntry("DebugLogging", true, "Debug logging", "Console diagnostics.");
            hotkeyPref = prefs.CreateEntry("F8Toggle", true, "F8 toggle", "Press F8 to toggle.");
            // Writes the category so that every entry shows up in the config file.
            prefs.SaveToFile(false);
            // Seeds the change detector in OnUpdate so that startup is not treated as a toggle.
            lastEnabled = enabledPref.Value;

            try
            {
                // The folder is created up front so that the path logged below exists for the user
                // to fill.
                musicDir = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "SandevistanAfterimage", "Music");
                System.IO.Directory.CreateDirectory(musicDir);
                RefreshMusicFiles();
                MelonLogger.Msg("Music folder: " + musicDir + " (" + musicPaths.Count + " tracks found) - copy your mp3 files into this folder");
            }
            catch (System.Exception musicDirEx)
            {
                MelonLogger.Warning("Music folder setup failed: " + musicDirEx.Message);
            }

            try
            {
                Color boneMenuColor = new Color(0.05f, 0.85f, 0.78f, 1f);
                Page root = Page.Root.CreatePage("Sandevistan Afterimage", boneMenuColor);
                // Turning the mod off here tears down ghosts and overlays immediately instead of
                // waiting for OnUpdate.
                root.CreateBool("Mod Enabled", Color.white, enabledPref.Value, delegate (bool value)
                {
                    enabledPref.Value = value;
                    prefs.SaveToFile(false);
                    if (!value)
                    {
                        ClearSnapshots();
                        SetTintActive(false);
                        SetEdgeBlur(false);
                    }
                    MelonLogger.Msg("Sandevistan Afterimage: " + (value ? "ON" : "OFF"));
                });

                Page trailPage = root.CreatePage("Trail", boneMenuColor);
                // AddFloat's min and max bound both the slider and the stored value. For example,
                // fade time stays within 0.5–5 s, the same range CreateSnapshot clamps to.
                AddFloat(trailPage, "Fade Time (seconds)", fadeDurationPref, 0.5f, 0.5f, 5f);
                AddFloat(trailPage, "Image Spacing (meters)", spawnDistancePref, 0.05f, 0.30f, 1f);

                Page colorPage = root.CreatePage("Look", boneMenuColor);
                // Same integer-to-palette mapping as in CreateSnapshot, used so the menu opens on
                // the stored choice.
                PaletteMode currentPalette = palettePref.Value == 0
                    ? PaletteMode.DavidCyanGreen
                    : palettePref.Value == 2
                        ? PaletteMode.Blackwall
                        : PaletteMode.Cyberpsycho;
                colorPage.CreateEnum("Color Palette", Color.white, currentPalette, delegate (Enum value)
                {
                    // The enum is stored as its integer value. A choice survives a restart only if
                    // PaletteMode's numeric values match the 0 / 2 / other mapping used when
                    // palettePref is read.
                    palettePref.Value = Convert.ToInt32(value);
                    prefs.SaveToFile(false);
                    MelonLogger.Msg("Sandevistan Afterimage palette: " + value);
                });
                AddFloat(colorPage, "Afterimage Opacity", opacityPref, 0.05f, 0.10f, 1f);
                AddFloat(colorPage, "Color Strength", textureTintPref, 0.05f, 0f, 1f);
                // Lifted textures are cached by source texture, not by lift amount. Changing the
                // lift therefore has to drop the cache and the ghosts that use the old textures.
                AddFloat(colorPage, "Shadow Lift", shadowLiftPref, 0.05f, 0f, 0.6f, delegate
                {
                    ClearSnapshots();
                    ClearLookCaches();
                });

                Page effectsPage = root.CreatePage("Effects", boneMenuColor);
                AddFloat(effectsPage, "Green Tint Strength", worldTintStrengthPref, 0.05f, 0f, 1f);
                effectsPage.CreateBool("Spine Flash", Color.white, spineFlashPref.Value, delegate (bool value)
                {
                    spineFlashPref.Value = value;
                    prefs.SaveToFile(false);
                    // Stops a flash that is already on screen; UpdateSpineFlash hides it on its
                    // next call.
                    if (!value) spinePlaying = false;
                    MelonLogger.Msg("Sandevistan Afterimage spine flash: " + (value ? "ON" : "OFF"));
                });

                Page musicPage = root.CreatePage("Music", boneMenuColor);
                Page songsPage = musicPage.CreatePage("Songs", boneMenuColor);
                // Off stores an empty choice, which UpdateMusic maps to track 0 and fades out.
                songsPage.CreateFunction("Off", Color.white, delegate
                {
                    SelectSong("", "Off");
                });
                songsPage.CreateFunction("Random", Color.white, delegate
                {
                    SelectSong("*random*", "Random");
                });
                // Track numbers run contiguously from 1 because RefreshMusicFiles assigns them
                // that way, so this loop reaches every entry. The list is fixed at startup, so
                // files added later appear here only after a restart.
                for (int t = 1; t <= musicPaths.Count; t++)
                {
                    string path = musicPaths[t];
                    string fileName = System.IO.Path.GetFileName(path);
                    // Label example: "07 - my song.mp3" loses the leading "07 - " and becomes "my
                    // song"; underscores turn into spaces.
                    string label = System.Text.RegularExpressions.Regex
                        .Replace(System.IO.Path.GetFileNameWithoutExtension(path), @"^\d+[\s_.\-]+", "")
                        .Replace('_', ' ').Trim();
                    // Falls back to the full file name when stripping leaves nothing, for example
                    // with "01_.mp3".
                    if (label.Length == 0) label = fileName;
                    // fileName and label are declared inside the loop body, so each delegate
                    // captures its own track.
                    songsPage.CreateFunction(label, Color.white, delegate
                    {
                        SelectSong(fileName, label);
                    });
                }
                AddFloat(musicPage, "Volume", musicVolumePref, 0.05f, 0f, 1f);
                MelonLogger.Msg("BoneMenu controls registered.");
            }
            catch (Exception menuEx)
            {
                MelonLogger.Error("Failed to register BoneMenu controls: " + menuEx);
            }

            MelonLogger.Msg("Sandevistan Afterimage 1.0.32-experimental loaded.");
            MelonLogger.Msg("Afterimages + full-screen green tint are client-side only (Fusion-safe).");
            MelonLogger.Msg("Settings: UserData/MelonPreferences.cfg [SandevistanAfterimage]");
        }

        /// <summary>
        /// Clearing musicFailedTrack lets a track that failed earlier be tried again. Zeroing
        /// randomNext makes UpdateMusic draw a new random track on its next call.
        /// </summary>
        private void SelectSong(string fileOrCode, string label)
        {
            songFilePref.Value = fileOrCode;
            prefs.SaveToFile(false);
            musicFailedTrack = -1;
            randomNext = 0;
            MelonLogger.Msg("Sandevistan Afterimage song: " + label);
        }

        /// <summary>
        /// Adds a BoneMenu float slider bound to a preference. The initial display value and every
        /// change are clamped into [min, max] and saved, then onChanged runs before the log line.
        /// </summary>
        private void AddFloat(Page target, string label, MelonPreferences_Entry<float> pref,
            float step, float min, float max, Action onChanged = null)
        {
            target.CreateFloat(label, Color.white, Mathf.Clamp(pref.Value, min, max), step, min, max,
                delegate (float value)
                {
                    pref.Value = Mathf.Clamp(value, min, max);
                    prefs.SaveToFile(false);
                    if (onChanged != null) onChanged();
                    MelonLogger.Msg("Sandevistan Afterimage " + label + ": " + pref.Value.ToString("0.00"));
                });
        }

        /// <summary>
        /// Ghost fading, flash frame building, flash playback and music run before the enabled
        /// check, so they can wind down while the mod is off. Avatar and camera discovery, tint and
        /// spawning run only when it is on.
        /// </summary>
        public override void OnUpdate()
        {
            if (hotkeyPref.Value && Input.GetKeyDown(KeyCode.F8))
            {
                enabledPref.Value = !enabledPref.Value;
                prefs.SaveToFile(false);
                if (!enabledPref.Value)
                {
                    ClearSnapshots();
                    SetTintActive(false);
                    SetEdgeBlur(false);
                }
                MelonLogger.Msg("Sandevistan Afterimage: " + (enabledPref.Value ? "ON" : "OFF"));
            }

            // Catches enabledPref changes from any source and runs the same teardown once when the
            // value falls to false.
            if (lastEnabled != enabledPref.Value)
            {
                lastEnabled = enabledPref.Value;
                if (!lastEnabled)
                {
                    ClearSnapshots();
                    SetTintActive(false);
                    SetEdgeBlur(false);
                }
            }

            UpdateSnapshots();
            // Flash frames are produced incrementally, at most one texture per frame, so the
            // per-pixel work is spread across frames rather than stalling one.
            if (spineFlashPref.Value && !spineBuildFailed && avatarObject != null && spineFrames.Count < SpineTotalFrames)
            {
                BuildSpineFrame(spineFrames.Count);
            }
            else if (spineFlashPref.Value && !gifFailed && avatarObject != null && gifFrames.Count < GifFrameCount)
            {
                BuildGifFrames(1);
            }
            UpdateSpineFlash();
            UpdateMusic();

            if (!enabledPref.Value)
            {
                SetTintActive(false);
                SetEdgeBlur(false);
                return;
            }

            // Uses unscaled time so rescans keep their pace during slow motion.
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.4f;
                RefreshAvatar();
                RefreshTintCameras();
            }
            // With no avatar or no renderers there is nothing to copy. The tint and edge calls
            // still run so that an active fade winds down.
            if (avatarObject == null || avatarRenderers.Length == 0)
            {
                SetTintActive(false);
                SetEdgeBlur(false);
                return;
            }

            // Speed is horizontal only (Y is ignored), capped at 30 m/s and smoothed with a 0.12
            // blend per frame. At a steady 5 m/s from rest it reads 0.6, then 1.13, and about 3.6
            // after ten frames.
            Vector3 speedPosition = avatarObject.transform.position;
            float speedDelta = Time.unscaledDeltaTime;
            // Skips the estimate on a zero-length frame to avoid dividing by zero; the position is
            // still recorded below.
            if (speedDelta > 0.0001f)
            {
                Vector3 movedDelta = new Vector3(speedPosition.x - lastSpeedPos.x, 0f, speedPosition.z - lastSpeedPos.z);
                float instantSpeed = movedDelta.magnitude / speedDelta;
                smoothSpeed = Mathf.Lerp(smoothSpeed, Mathf.Min(instantSpeed, 30f), 0.12f);
            }
            lastSpeedPos = speedPosition;

            // The threshold is clamped to 0.01–1. With the default 0.92, a timeScale of 0.5 counts
            // as slow and 1.0 does not.
            bool slow = slowMoPref.Value && Time.timeScale < Mathf.Clamp(thresholdPref.Value, 0.01f, 1f);
            if (slow && !wasSlow)
            {
                // Resetting the spawn origin on entry means movement made before slow motion began
                // does not trigger the first ghost.
                lastSpawnPosition = avatarObject.transform.position;
                TriggerSpineFlash();
                if (debugPref.Value) MelonLogger.Msg("Slow motion ON  timeScale=" + Time.timeScale.ToString("0.000"));
            }
            if (!slow && wasSlow && debugPref.Value)
            {
                MelonLogger.Msg("Slow motion OFF");
            }
            wasSlow = slow;
            // Called every frame, not only on edges, because both fades advance one step per call.
            SetTintActive(slow && worldTintPref.Value);
            SetEdgeBlur(slow);
            if (!slow) return;

            // The timer is checked before the distance. When the distance test fails, the timer
            // stays at or below zero and the next frame tests again.
            spawnTimer -= Time.unscaledDeltaTime;
            if (spawnTimer > 0f) return;

            Vector3 currentPosition = avatarObject.transform.position;
            Vector3 positionDelta = currentPosition - lastSpawnPosition;
            // With the default 0.65 m, the squared distance must reach 0.4225 (0.65 m moved)
            // before a new ghost spawns. The preference is clamped to 0.30–1.00 m here as well.
            float movementThreshold = Mathf.Clamp(spawnDistancePref.Value, 0.30f, 1.00f);
            if (movementOnlyPref.Value && positionDelta.sqrMagnitude < movementThreshold * movementThreshold) return;

            // When the avatar has not moved, for example with Movement only off, the direction
            // falls back to the avatar's forward vector or keeps its last value.
            if (positionDelta.sqrMagnitude > 0.0001f) lastMovementDirection = positionDelta.normalized;
            else if (avatarObject.transform.forward.sqrMagnitude > 0.0001f) lastMovementDirection = avatarObject.transform.forward.normalized;

            // The 0.008 s floor caps spawning at about 125 ghosts per real second.
            spawnTimer = Mathf.Max(0.008f, spawnIntervalPref.Value);
            lastSpawnPosition = currentPosition;
            CreateSnapshot(lastMovementDirection);
        }

        /// <summary>
        /// Polls BoneLib's player on each scan. Only a change of avatar object resets the
        /// renderers, spawn origin, ghosts, look caches and color ramp. A failed read returns early
        /// and keeps the previous avatar until the next scan.
        /// </summary>
        private void RefreshAvatar()
        {
            if (Player.RigManager == null)
            {
                if (debugPref.Value && !announcedAvatar) MelonLogger.Msg("Waiting for BoneLib player...");
                return;
            }
            GameObject newAvatar = null;
            try
            {
                if (Player.Avatar != null) newAvatar = Player.Avatar.gameObject;
            }
            catch (Exception ex)
            {
                if (debugPref.Value) MelonLogger.Warning("Player.Avatar read failed: " + ex.Message);
                return;
            }
            if (newAvatar == null) return;

            if (avatarObject != newAvatar)
            {
                avatarObject = newAvatar;
                // true includes inactive children; CreateSnapshot filters out disabled renderers
                // each time it runs.
                avatarRenderers = avatarObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                lastSpawnPosition = avatarObject.transform.position;
                // Existing ghosts and cached lifted textures came from the old avatar's materials,
                // so both are cleared.
                ClearSnapshots();
                ClearLookCaches();
                nextColorIndex = 0;
                announcedAvatar = true;
                MelonLogger.Msg("Avatar: " + avatarObject.name + "  renderers=" + avatarRenderers.Length +
                                "  rootLossyScale=" + avatarObject.transform.lossyScale.ToString("F3"));
            }
        }

        /// <summary>
        /// Captures one afterimage. For each usable renderer it bakes the current pose into a new
        /// mesh, clones the materials into the snapshot and spawns a static copy offset against the
        /// movement, optionally adding a rim shell that shares one material. The snapshot is
        /// colored for t = 0 before it is stored, and the list is then trimmed to the ghost count.
        /// </summary>
        private void CreateSnapshot(Vector3 movementDirection, bool mini = false)
        {
            EnsureGhostTemplate();
            if (ghostMaterialTemplate == null)
            {
                if (debugPref.Value) MelonLogger.Warning("No usable shader for ghost material.");
                return;
            }

            // The rim needs a shader that exposes _Cull, because the inverted hull is visible only
            // when front faces are culled.
            Material shellTemplate = rimPref.Value &&
                                     ghostMaterialTemplate != null &&
                                     ghostMaterialTemplate.HasProperty("_Cull")
                ? CreateGhostMaterial(true)
                : null;

            // Rim width is kept within 0.001–0.08 whatever the preference holds.
            float rimWidth = Mathf.Clamp(rimWidthPref.Value, 0.001f, 0.08f);
            // Post-increment, so the first ghost after an avatar change uses ramp index 0.
            int colorIndex = nextColorIndex++;
            // Computed for every palette and replaced for Blackwall below. The David palette
            // ignores paletteColor and derives its colors from distance instead.
            Color paletteColor = GetCyberpsychoColor(colorIndex);
            PaletteMode afterimagePalette = palettePref.Value == 0
                ? PaletteMode.DavidCyanGreen
                : palettePref.Value == 2
                    ? PaletteMode.Blackwall
                    : PaletteMode.Cyberpsycho;
            if (afterimagePalette == PaletteMode.Blackwall)
            {
                paletteColor = GetBlackwallColor(colorIndex);
            }
            // Lifetime is the fade time clamped to 0.5–5 s, matching the BoneMenu slider range.
            float lifetime = Mathf.Clamp(fadeDurationPref.Value, 0.5f, 5.0f);
            float miniScale = 1f;
            float miniYaw = 0f;
            // Offsets the ghost 0.25 m back along the movement direction so that it trails behind
            // the body.
            Vector3 drift = -movementDirection * 0.25f;
            Vector3 miniPosition = avatarObject.transform.position;
            if (mini)
            {
                miniScale = UnityEngine.Random.Range(0.18f, 0.32f);
                miniYaw = UnityEngine.Random.Range(0f, 360f);
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(1.5f, 6f);
                drift = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                lifetime = UnityEngine.Random.Range(0.9f, 1.7f);
            }
            Quaternion yawRot = Quaternion.AngleAxis(miniYaw, Vector3.up);
            // Timestamps use realtimeSinceStartup so the fade runs at real speed whatever the
            // timeScale.
            GhostSnapshot snapshot = new GhostSnapshot(Time.realtimeSinceStartup, lifetime,
                avatarObject.transform.position, shellTemplate, paletteColor, afterimagePalette);
            snapshot.mini = mini;
            snapshot.nextEvent = Time.realtimeSinceStartup + UnityEngine.Random.Range(0.2f, 0.9f);
            snapshot.glitchNext = Time.realtimeSinceStartup + UnityEngine.Random.Range(0.02f, 0.10f);
            int createdBodyParts = 0;

            for (int index = 0; index < avatarRenderers.Length; index++)
            {
                SkinnedMeshRenderer source = avatarRenderers[index];
                // Skips missing, disabled or tiny renderers; meshes with fewer than 12 vertices
                // are left out.
                if (source == null || !source.enabled || source.sharedMesh == null || source.sharedMesh.vertexCount < 12) continue;

                GameObject bodyObject = null;
                GameObject shellObject = null;
                GameObject overlayObject = null;
                Mesh mesh = null;
                Mesh shellMesh = null;
                Mesh overlayMesh = null;
                try
                {
                    mesh = new Mesh();
                    mesh.name = "SandevistanAfterimageMesh";
                    // BakeMesh with the second argument false leaves the renderer's scale out of
                    // the vertices. The copied lossyScale in SpawnGhostPart adds it back once, so
                    // the frozen pose lines up with the live body.
                    source.BakeMesh(mesh, false);

                    // At least one submesh slot, so the material array is never empty.
                    int subCount = Mathf.Max(1, mesh.subMeshCount);
                    Material[] materials = BuildBodyMaterials(snapshot, source, subCount);
                    bodyObject = SpawnGhostPart("SandevistanAfterimagePart", source.transform, mesh, materials,
                        drift, miniPosition, yawRot, miniScale);

                    if (shellTemplate != null)
                    {
                        // A null shell mesh, which means the normals were missing, leaves this
                        // part without a rim while the body part is kept.
                        shellMesh = BuildShellMesh(mesh, rimWidth);
                        if (shellMesh != null)
                        {
                            Material[] shellMaterials = new Material[subCount];
                            // Every submesh of the shell uses the snapshot's single shell
                            // material, so one color update recolors the whole rim.
                            for (int m = 0; m < subCount; m++) shellMaterials[m] = shellTemplate;
                            shellObject = SpawnGhostPart("SandevistanAfterimageRim", source.transform, shellMesh,
                                shellMaterials, drift, miniPosition, yawRot, miniScale);
                        }
                    }

                    GhostPart ghostPart = new GhostPart(bodyObject, shellObject, mesh, shellMesh, overlayObject, overlayMesh);
                    // Records the transforms as spawned, before any later changes.
                    ghostPart.baseBodyPos = bodyObject.transform.position;
                    ghostPart.baseBodyScale = bodyObject.transform.localScale;
                    if (shellObject != null)
                    {
                        ghostPart.baseShellPos = shellObject.transform.position;
                        ghostPart.baseShellScale = shellObject.transform.localScale;
                    }
                    snapshot.parts.Add(ghostPart);
                    createdBodyParts++;
                }
                catch (Exception ex)
                {
                    // Anything this renderer created before the failure is destroyed, so a
                    // half-built part never stays in the scene; the remaining renderers are still
                    // processed.
                    if (bodyObject != null) UnityEngine.Object.Destroy(bodyObject);
                    if (shellObject != null) UnityEngine.Object.Destroy(shellObject);
                    if (overlayObject != null) UnityEngine.Object.Destroy(overlayObject);
                    if (mesh != null) UnityEngine.Object.Destroy(mesh);
                    if (shellMesh != null) UnityEngine.Object.Destroy(shellMesh);
                    if (overlayMesh != null) UnityEngine.Object.Destroy(overlayMesh);
                    if (debugPref.Value) MelonLogger.Warning("Bake failed on " + source.name + ": " + ex.Message);
                }
            }

            // Frees the cloned materials and the shell material already attached to the snapshot,
            // even though no part was kept.
            if (createdBodyParts == 0)
            {
                DestroySnapshot(snapshot);
                if (debugPref.Value) MelonLogger.Warning("Snapshot produced 0 mesh parts.");
                return;
            }

            // Colors are applied before the first render so the clone never appears with its
            // original, untinted colors.
            ApplySnapshotColors(snapshot, 0f);
            snapshots.Add(snapshot);
            TrimSnapshots();

            if (debugPref.Value)
                MelonLogger.Msg("Snapshot: " + createdBodyParts + " parts" + (shellTemplate != null ? " +rim" : ""));
        }

        /// <summary>
        /// Places an unparented copy of the source transform at pivot + yawRot × ((source − pivot)
        /// × scaleK) + worldOffset. With scaleK 1 and zero yaw, as for a normal ghost, this is the
        /// source position plus the drift. lossyScale goes into localScale, which equals world
        /// scale for an object with no parent.
        /// </summary>
        private static GameObject SpawnGhostPart(string name, Transform source, Mesh mesh, Material[] materials,
            Vector3 worldOffset, Vector3 pivot, Quaternion yawRot, float scaleK)
        {
            GameObject go = new GameObject(name);
            go.transform.position = pivot + yawRot * ((source.position - pivot) * scaleK) + worldOffset;
            go.transform.rotation = yawRot * source.rotation;
            go.transform.localScale = source.lossyScale * scaleK;
            MeshFilter meshFilter = go.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
            meshFilter.sharedMesh = mesh;
            // Materials are assigned through an Il2CppReferenceArray because the IL2CPP-side
            // sharedMaterials property takes that array type.
            var array = new Il2CppReferenceArray<Material>(materials.Length);
            for (int i = 0; i < materials.Length; i++) array[i] = materials[i];
            meshRenderer.sharedMaterials = array;
            // Ghost copies neither cast nor receive shadows, so their see-through look is not
            // darkened and the live body is not shadowed by them.
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Duplicates the baked mesh and pushes each vertex out along its normal, divided by the
        /// normal's length, so every vertex moves by the same width. A normal of length 2 with
        /// width 0.022 moves its vertex 0.022 units, not 0.044. The width is in mesh units, so the
        /// part's lossyScale scales it afterward. Missing or mismatched normals destroy the copy
        /// and return null.
        /// </summary>
        private static Mesh BuildShellMesh(Mesh baked, float width)
        {
            Mesh shell = UnityEngine.Object.Instantiate(baked);
            shell.name = "SandevistanAfterimageRimMesh";
            Vector3[] vertices = shell.vertices;
            Vector3[] normals = shell.normals;
            if (vertices == null || normals == null || normals.Length != vertices.Length)
            {
                UnityEngine.Object.Destroy(shell);
                return null;
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 normal = normals[i];
                float magnitude = normal.magnitude;
                if (magnitude > 0.00001f) vertices[i] += normal * (width / magnitude);
            }
            shell.vertices = vertices;
            // Bounds are recomputed so the grown mesh is not culled using the original, smaller
            // bounds.
            shell.RecalculateBounds();
            return shell;
        }

        /// <summary>
        /// Lazily creates the shared material that clones and rim materials derive from, trying
        /// shaders from most to least preferred. If none is found, the template stays null and the
        /// search repeats on the next call.
        /// </summary>
        private void EnsureGhostTemplate()
        {
            if (ghostMaterialTemplate != null) return;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) return;

            ghostMaterialTemplate = new Material(shader);
            ghostMaterialTemplate.name = "SandevistanAfterimageMatTemplate";
            // Checked once per template; Compose and CreateGhostMaterial rely on it to pick
            // additive or alpha colors.
            blendControllable = ghostMaterialTemplate.HasProperty("_SrcBlend") && ghostMaterialTemplate.HasProperty("_DstBlend");
            if (debugPref.Value) MelonLogger.Msg("Ghost shader: " + shader.name + "  blend=" + blendControllable +
                                "  _Cull=" + ghostMaterialTemplate.HasProperty("_Cull"));
        }

        /// <summary>
        /// Builds one material per submesh. Submesh i uses shared material i, or the last one when
        /// the renderer has fewer materials than submeshes; three submeshes with two materials give
        /// [m0, m1, m1]. Clones are keyed by the original's instance ID within the snapshot, so a
        /// material reused across submeshes or renderers is cloned and tinted only once.
        /// </summary>
        private Material[] BuildBodyMaterials(GhostSnapshot snapshot, SkinnedMeshRenderer source, int subCount)
        {
            Material[] result = new Material[subCount];
            Il2CppReferenceArray<Material> shared = null;
            // A failed read leaves shared null, and every slot then maps to one shared clone built
            // from the ghost template.
            try { shared = source.sharedMaterials; } catch { }

            for (int i = 0; i < subCount; i++)
            {
                Material orig = null;
                if (shared != null && shared.Length > 0)
                    orig = shared[Mathf.Min(i, shared.Length - 1)];

                int key = orig != null ? orig.GetInstanceID() : 0;
                Material mat;
                if (!snapshot.bodyByKey.TryGetValue(key, out mat))
                {
                    BodyMat bodyMat = CloneOriginalMaterial(orig);
                    mat = bodyMat.material;
                    snapshot.bodyByKey[key] = mat;
                    snapshot.bodyMaterials.Add(bodyMat);
                }
                result[i] = mat;
            }
            return result;
        }

        /// <summary>
        /// Copies a source material and converts it to alpha-blended transparency so it can fade.
        /// When the shader lacks the needed properties, it falls back to a flat copy based on the
        /// template. It then lifts dark texels in each texture slot and records the original colors
        /// and emission into a BodyMat for ApplySnapshotColors to work from.
        /// </summary>
        private BodyMat CloneOriginalMaterial(Material src)
        {
            Material mat;
            if (src != null) mat = new Material(src);
            else mat = new Material(ghostMaterialTemplate);
            mat.name = "SandevistanGhost";

            bool alphaCapable = false;
            try
            {
                // The three properties form a URP Lit-style surface setup. Setting them together
                // with the keyword, the RenderType tag and queue 3000 makes the copy render as
                // transparent.
                if (mat.HasProperty("_Surface") && mat.HasProperty("_SrcBlend") && mat.HasProperty("_DstBlend"))
                {
                    mat.SetFloat("_Surface", 1f);
                    if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                    // 5 and 10 are SrcAlpha and OneMinusSrcAlpha in
                    // UnityEngine.Rendering.BlendMode, which is standard alpha blending; ZWrite
                    // off keeps overlapping ghosts from hiding each other.
                    mat.SetFloat("_SrcBlend", 5f);
                    mat.SetFloat("_DstBlend", 10f);
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.SetOverrideTag("RenderType", "Transparent");
                    if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
                    mat.renderQueue = 3000;
                    alphaCapable = true;
                }
            }
            catch { }

            // When the fallback also fails, the clone stays opaque and alphaCapable remains false.
            if (!alphaCapable)
            {
                Material flat = BuildTransparentFallback(mat);
                if (flat != null)
                {
                    UnityEngine.Object.Destroy(mat);
                    mat = flat;
                    alphaCapable = true;
                }
            }

            // Same range as the BoneMenu slider, 0–0.6.
            float lift = Mathf.Clamp(shadowLiftPref.Value, 0f, 0.6f);
            bool cutout = false;
            try
            {
                // Cutout materials keep their texture alpha when lifted, so alpha clipping still
                // cuts the same shapes.
                cutout = (mat.HasProperty("_AlphaClip") && mat.GetFloat("_AlphaClip") > 0.5f) ||
                         mat.IsKeywordEnabled("_ALPHATEST_ON");
            }
            catch { }

            BodyMat body = new BodyMat(mat, alphaCapable);
            body.cutout = cutout;
            for (int p = 0; p < TextureProps.Length; p++)
            {
                try
                {
                    if (!mat.HasProperty(TextureProps[p])) continue;
                    Texture tex = mat.GetTexture(TextureProps[p]);
                    if (tex == null) continue;
                    body.texProps.Add(TextureProps[p]);
                    body.origTextures.Add(tex);
                    // A lift below 0.01 counts as off and the original textures stay. Otherwise
                    // each texture is replaced by a copy at most 512 px per side.
                    if (lift > 0.01f)
                    {
                        Texture lifted = GetLiftedTexture(tex, lift, cutout, 512);
                        if (lifted != null) mat.SetTexture(TextureProps[p], lifted);
                    }
                }
                catch { }
            }
            for (int c = 0; c < ColorProps.Length; c++)
            {
                try
                {
                    if (!mat.HasProperty(ColorProps[c])) continue;
                    // The value read here is the clone's current color, which for a fallback is
                    // the color it was just given.
                    body.colorProps.Add(ColorProps[c]);
                    body.baseColors.Add(mat.GetColor(ColorProps[c]));
                }
                catch { }
            }
            try
            {
                // Enabling the _EMISSION keyword makes the emission color that ApplySnapshotColors
                // sets take effect even if the original had emission off.
                if (mat.HasProperty("_EmissionColor"))
                {
                    body.hasEmission = true;
                    body.baseEmission = mat.GetColor("_EmissionColor");
                    mat.EnableKeyword("_EMISSION");
                }
            }
            catch { }

            if (debugPref.Value)
                MelonLogger.Msg("Ghost clone of '" + (src != null ? src.name : "null") +
                                "' shader=" + (mat.shader != null ? mat.shader.name : "?") +
                                " tintProps=" + body.colorProps.Count + " emission=" + body.hasEmission +
                                " fade=" + (alphaCapable ? "alpha" : "none"));
            // Such a material keeps its original colors on every ghost; the warning appears once
            // per look-cache lifetime.
            if (body.colorProps.Count == 0 && !body.hasEmission && !loggedNoTintProperty)
            {
                loggedNoTintProperty = true;
                MelonLogger.Warning("An avatar material has no color or emission property, so it can't be tinted. Send Latest.log.");
            }
            return body;
        }

        /// <summary>
        /// Returns a copy of source, at most maxSize per side, with each RGB channel remapped from
        /// 0–255 to L–255 using c' = L + c × (255 − L) / 255. With lift 0.35, L is 89, so black
        /// becomes 89, 128 becomes 172 and white stays 255. Results are cached, including a null
        /// from a failed attempt, until ClearLookCaches.
        /// </summary>
        private Texture GetLiftedTexture(Texture source, float lift, bool keepAlpha, int maxSize)
        {
            // The key packs the instance ID with two flag bits. The lift amount is not part of it,
            // so a lift change needs the cache cleared.
            int key = source.GetInstanceID() * 8 + (keepAlpha ? 1 : 0) + (maxSize < 256 ? 2 : 0);
            Texture cached;
            if (liftedTextureCache.TryGetValue(key, out cached)) return cached;

            Texture2D lifted = null;
            RenderTexture rt = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                int w = Mathf.Clamp(source.width, 4, maxSize);
                int h = Mathf.Clamp(source.height, 4, maxSize);
                // The GPU copy through a temporary RenderTexture lets ReadPixels work even when
                // the source is not CPU-readable, and it also resizes to w × h.
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;

                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = "SandevistanAfterimageTex";
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Il2CppStructArray<Color32> pixels = tex.GetPixels32();
                int lift255 = Mathf.Clamp(Mathf.RoundToInt(lift * 255f), 0, 255);
                int keep = 255 - lift255;
                for (int p = 0; p < pixels.Length; p++)
                {
                    Color32 c = pixels[p];
                    c.r = (byte)(lift255 + c.r * keep / 255);
                    c.g = (byte)(lift255 + c.g * keep / 255);
                    c.b = (byte)(lift255 + c.b * keep / 255);
                    // Non-cutout materials get fully opaque texels, so the material color's alpha
                    // alone controls the fade.
                    if (!keepAlpha) c.a = 255;
                    pixels[p] = c;
                }
                tex.SetPixels32(pixels);
                // makeNoLongerReadable frees the CPU-side pixel copy once the texture is uploaded.
                tex.Apply(false, true);
                // Recorded so that ClearLookCaches can destroy it.
                ownedTextures.Add(tex);
                lifted = tex;
            }
            catch (Exception ex)
            {
                if (debugPref.Value)
                    MelonLogger.Warning("Shadow lift failed for texture " + source.name + ": " + ex.Message);
            }
            finally
            {
                // Restoring the previously active target and releasing the temporary texture
                // happen on success and failure alike.
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            liftedTextureCache[key] = lifted;
            return lifted;
        }

        /// <summary>
        /// Builds a transparent material on the ghost template that imitates the original with its
        /// first texture and first color. The color's alpha is forced to 1 so the fade alpha comes
        /// only from ApplySnapshotColors. Culling is copied, defaulting to Back (2), and alpha
        /// clipping is carried over when the template can clip. Returns null on any exception.
        /// </summary>
        private Material BuildTransparentFallback(Material original)
        {
            try
            {
                Material mat = new Material(ghostMaterialTemplate);
                mat.name = "SandevistanGhostFlat";

                Texture tex = null;
                for (int p = 0; p < TextureProps.Length; p++)
                {
                    if (!original.HasProperty(TextureProps[p])) continue;
                    Texture candidate = original.GetTexture(TextureProps[p]);
                    if (candidate != null) { tex = candidate; break; }
                }
                if (tex != null)
                {
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                }

                Color color = Color.white;
                for (int c = 0; c < ColorProps.Length; c++)
                {
                    if (!original.HasProperty(ColorProps[c])) continue;
                    Color src = original.GetColor(ColorProps[c]);
                    color = new Color(src.r, src.g, src.b, 1f);
                    break;
                }
                SetMaterialColor(mat, color);

                if (mat.HasProperty("_Surface"))
                {
                    mat.SetFloat("_Surface", 1f);
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.SetOverrideTag("RenderType", "Transparent");
                }
                if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);

                float cull = 2f;
                if (original.HasProperty("_Cull")) cull = original.GetFloat("_Cull");
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", cull);

                mat.renderQueue = 3000;

                if (((original.HasProperty("_AlphaClip") && original.GetFloat("_AlphaClip") > 0.5f) ||
                    original.IsKeywordEnabled("_ALPHATEST_ON")) && mat.HasProperty("_Cutoff"))
                {
                    float cutoff = original.HasProperty("_Cutoff") ? original.GetFloat("_Cutoff") : 0.5f;
                    if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 1f);
                    mat.SetFloat("_Cutoff", cutoff);
                    mat.EnableKeyword("_ALPHATEST_ON");
                }

                return mat;
            }
            catch (Exception ex)
            {
                if (debugPref.Value) MelonLogger.Warning("Transparent fallback failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a transparent material from the template. With shell true it becomes the rim:
        /// front faces are culled (_Cull 1) so only the enlarged back faces show as an outline,
        /// drawn at queue 3001 after the bodies at 3000. The rim is additive (One, One; URP _Blend
        /// 2) when that preference is on and the shader exposes blend factors.
        /// </summary>
        private Material CreateGhostMaterial(bool shell)
        {
            EnsureGhostTemplate();
            if (ghostMaterialTemplate == null) return null;

            Material mat = new Material(ghostMaterialTemplate);
            bool additive = shell && additivePref.Value && blendControllable;

            if (mat.HasProperty("_Surface"))
            {
                mat.SetFloat("_Surface", 1f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.SetOverrideTag("RenderType", "Transparent");
            }
            if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", additive ? 2f : 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", additive ? 1f : 5f);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", additive ? 1f : 10f);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", shell ? 1f : 0f);
            mat.renderQueue = shell ? 3001 : 3000;
            // Initial color only; ApplySnapshotColors overwrites it before the first render.
            SetMaterialColor(mat, Compose(shell ? RimNear : BodyNear, shell ? Mathf.Clamp01(alphaPref.Value) : 1f));
            return mat;
        }

        /// <summary>
        /// Under additive One/One blending the alpha channel has no effect, so intensity is
        /// multiplied into RGB instead: rim (0.55, 1, 0.95) at 0.5 becomes (0.275, 0.5, 0.475,
        /// 0.5). Otherwise the RGB is kept and the intensity goes into alpha.
        /// </summary>
        private Color Compose(Color rgb, float intensity)
        {
            if (additivePref.Value && blendControllable)
                return new Color(rgb.r * intensity, rgb.g * intensity, rgb.b * intensity, intensity);
            return new Color(rgb.r, rgb.g, rgb.b, intensity);
        }

        /// <summary>
        /// Writes both the built-in and URP main-color names, because the shader chosen at runtime
        /// may use either one.
        /// </summary>
        private static void SetMaterialColor(Material material, Color color)
        {
            if (material == null) return;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        }

        /// <summary>
        /// Each block of 24 ghosts sits at one ramp position: 8 ghosts hold color a, then 16 blend
        /// toward its neighbor b. The ramp ping-pongs across the 14 entries over 26 blocks (624
        /// ghosts). Index 40 is in block 1 at step 16, so color 1 is blended 9/16 toward color 2.
        /// Index 320 is in block 13, descending, and blends from color 13 toward 12.
        /// </summary>
        private Color GetCyberpsychoColor(int ghostIndex)
        {
            int rampLength = CyberpsychoColors.Length - 1;
            int ramp = ghostIndex / 24 % (rampLength * 2);
            int cycleStep = ghostIndex % 24;
            bool ascending = ramp < rampLength;
            int a = ascending ? ramp : rampLength * 2 - ramp;
            int b = ascending ? a + 1 : a - 1;
            if (cycleStep < 8) return CyberpsychoColors[a];
            float t = (cycleStep - 8 + 1) / 16f;
            return Color.Lerp(CyberpsychoColors[a], CyberpsychoColors[b], t);
        }

        /// <summary>
        /// Swings smoothly between black and red as ghosts accumulate. A raised cosine with a
        /// period of 2π/0.055, about 114 ghosts, is sharpened by smoothstep. Index 0 is black and
        /// index 57 is nearly full red.
        /// </summary>
        private Color GetBlackwallColor(int ghostIndex)
        {
            float pulse = 0.5f - 0.5f * Mathf.Cos(Mathf.Max(0, ghostIndex) * 0.055f);
            pulse = pulse * pulse * (3f - 2f * pulse);
            return Color.Lerp(Color.black, BlackwallRed, pulse);
        }

        /// <summary>
        /// Recolors every material of a snapshot for fade progress t, where 0 is new and 1 is gone.
        /// Each color property becomes original RGB × palette tint × glow, and alpha-capable ones
        /// get original alpha × (1 − t) × flicker × opacity. With tint 0.8, glow 0.8 and palette
        /// (1, 0.03, 0.02), a white base becomes (1.64, 0.37, 0.35); at t 0.5 and opacity 0.5 its
        /// alpha is 0.25.
        /// </summary>
        private void ApplySnapshotColors(GhostSnapshot snapshot, float t)
        {
            float clampedT = Mathf.Clamp01(t);
            float alpha = Mathf.Clamp01(alphaPref.Value) * (1f - clampedT) * snapshot.flicker;
            float alphaFactor = (1f - clampedT) * snapshot.flicker;

            Color bodyColor;
            Color rimColor;
            if (snapshot.palette == PaletteMode.DavidCyanGreen)
            {
                float distance = 0f;
                // David palette: ghosts shift from cyan toward green-cyan as the avatar moves away
                // from them, reaching the full shift at 8 m. At 4 m the blend is halfway.
                if (avatarObject != null) distance = Mathf.Clamp01(Vector3.Distance(avatarObject.transform.position, snapshot.origin) / 8f);
                bodyColor = Color.Lerp(BodyNear, BodyGreenCyanNear, distance);
                Color.Lerp(BodyFar, BodyGreenCyanFar, distance);
                rimColor = Color.Lerp(RimNear, RimGreenCyanNear, distance);
                Color.Lerp(RimFar, RimGreenCyanFar, distance);
            }
            else if (snapshot.palette == PaletteMode.Blackwall)
            {
                bodyColor = snapshot.paletteColor;
                // Blackwall rims are the body color, slightly darkened.
                rimColor = Color.Lerp(Color.black, bodyColor, 0.88f);
            }
            else
            {
                bodyColor = snapshot.paletteColor;
                // Cyberpsycho rims are the palette color mixed with 22% white, so they stay
                // brighter than the body.
                rimColor = Color.Lerp(Color.white, bodyColor, 0.78f);
            }

            float tint = Mathf.Clamp01(textureTintPref.Value);
            float glow = Mathf.Clamp(glowPref.Value, 0f, 1.5f);
            Color tintMul = Color.Lerp(Color.white, bodyColor, tint);
            // Glow is clamped to 0–1.5, so the color multiplier ranges from 1 to 2.2.
            float glowMul = 1f + glow * 0.8f;
            for (int p = 0; p < snapshot.bodyMaterials.Count; p++)
            {
                BodyMat bm = snapshot.bodyMaterials[p];
                if (bm.material == null) continue;
                for (int c = 0; c < bm.colorProps.Count; c++)
                {
                    Color orig = bm.baseColors[c];
                    float mr = tintMul.r * glowMul;
                    float mg = tintMul.g * glowMul;
                    float mb = tintMul.b * glowMul;
                    float a = orig.a;
                    // Materials that could not be made transparent keep their original alpha and
                    // stay fully visible until they are destroyed.
                    if (bm.alphaCapable) a = orig.a * alphaFactor * Mathf.Clamp(opacityPref.Value, 0.1f, 1f);
                    bm.material.SetColor(bm.colorProps[c], new Color(orig.r * mr, orig.g * mg, orig.b * mb, a));
                }
                if (bm.hasEmission)
                {
                    // Emission adds palette color on top of the original emission and fades with
                    // the ghost only on alpha-capable materials. At glow 0.8 and t 0 it adds 0.4 ×
                    // bodyColor.
                    float k = glow * 0.5f * (bm.alphaCapable ? alphaFactor : 1f);
                    bm.material.SetColor("_EmissionColor",
                        new Color(bm.baseEmission.r + bodyColor.r * k, bm.baseEmission.g + bodyColor.g * k,
                                  bm.baseEmission.b + bodyColor.b * k, 1f));
                }
            }

            // Rim intensity is the ghost alpha boosted 1.7×. An alpha of 0.62 at spawn saturates
            // to 1; 0.31 halfway through becomes about 0.53.
            if (snapshot.shellMaterial != null)
                SetMaterialColor(snapshot.shellMaterial, Compose(rimColor, Mathf.Clamp01(alpha * 1.7f)));
        }

        /// <summary>
        /// Walks the list backward so that RemoveAt does not skip the next entry. Each ghost is
        /// recolored for its age and destroyed once its age reaches its lifetime; 1 s after
        /// creation with a 2 s lifetime it renders at t 0.5.
        /// </summary>
        private void UpdateSnapshots()
        {
            float now = Time.realtimeSinceStartup;
            for (int index = snapshots.Count - 1; index >= 0; index--)
            {
                GhostSnapshot snapshot = snapshots[index];
                if (snapshot == null)
                {
                    snapshots.RemoveAt(index);
                    continue;
                }
                float t = Mathf.Clamp01((now - snapshot.created) / snapshot.lifetime);
                ApplySnapshotColors(snapshot, t);
                if (t >= 1f)
                {
                    DestroySnapshot(snapshot);
                    snapshots.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Clamps the target to 1–2048 and destroys the oldest ghosts first until the count fits.
        /// </summary>
        private void TrimSnapshots()
        {
            int target = Mathf.Clamp(ghostCountPref.Value, 1, 2048);
            while (snapshots.Count > target)
            {
                DestroySnapshot(snapshots[0]);
                snapshots.RemoveAt(0);
            }
        }

        /// <summary>
        /// Destroys the meshes, objects and materials the snapshot owns, then clears its
        /// collections.
        /// </summary>
        private void DestroySnapshot(GhostSnapshot snapshot)
        {
            for (int p = 0; p < snapshot.parts.Count; p++)
            {
                GhostPart part = snapshot.parts[p];
                if (part != null)
                {
                    if (part.mesh != null) UnityEngine.Object.Destroy(part.mesh);
                    if (part.shellMesh != null) UnityEngine.Object.Destroy(part.shellMesh);
                    if (part.bodyObject != null) UnityEngine.Object.Destroy(part.bodyObject);
                    if (part.shellObject != null) UnityEngine.Object.Destroy(part.shellObject);
                    if (part.overlayObject != null) UnityEngine.Object.Destroy(part.overlayObject);
                    if (part.overlayMesh != null) UnityEngine.Object.Destroy(part.overlayMesh);
                }
            }
            snapshot.parts.Clear();
            for (int m = 0; m < snapshot.bodyMaterials.Count; m++)
            {
                if (snapshot.bodyMaterials[m].material != null)
                    UnityEngine.Object.Destroy(snapshot.bodyMaterials[m].material);
            }
            snapshot.bodyMaterials.Clear();
            snapshot.bodyByKey.Clear();
            if (snapshot.shellMaterial != null) UnityEngine.Object.Destroy(snapshot.shellMaterial);
        }

        /// <summary>
        /// Destroys the lifted textures, forgets the cache and re-arms the one-time warning. Every
        /// caller here clears the snapshots first, so no live ghost keeps a destroyed texture.
        /// </summary>
        private void ClearLookCaches()
        {
            loggedNoTintProperty = false;
            liftedTextureCache.Clear();
            for (int i = 0; i < ownedTextures.Count; i++)
            {
                if (ownedTextures[i] != null) UnityEngine.Object.Destroy(ownedTextures[i]);
            }
            ownedTextures.Clear();
        }

        /// <summary>
        /// Resetting wasSlow makes the next slow frame count as a fresh start, which resets the
        /// spawn origin and can trigger the flash again.
        /// </summary>
        private void ClearSnapshots()
        {
            for (int index = 0; index < snapshots.Count; index++) DestroySnapshot(snapshots[index]);
            snapshots.Clear();
            wasSlow = false;
        }

        /// <summary>
        /// Prunes overlays whose camera or quad is gone, then attaches a new tint, vignette and
        /// flash quad to each active, enabled camera that has none yet. Every new quad starts
        /// hidden; SetTintActive, SetEdgeBlur and UpdateSpineFlash show and resize them.
        /// </summary>
        private void RefreshTintCameras()
        {
            for (int i = tintOverlays.Count - 1; i >= 0; i--)
            {
                // A destroyed camera or quad, for example after a scene change, drops the whole
                // entry. Its materials are destroyed explicitly because destroying a GameObject
                // does not destroy the materials it references.
                if (tintOverlays[i].camera == null || tintOverlays[i].quad == null)
                {
                    if (tintOverlays[i].quad != null) UnityEngine.Object.Destroy(tintOverlays[i].quad);
                    if (tintOverlays[i].material != null) UnityEngine.Object.Destroy(tintOverlays[i].material);
                    if (tintOverlays[i].edgeMaterial != null) UnityEngine.Object.Destroy(tintOverlays[i].edgeMaterial);
                    if (tintOverlays[i].spineMaterial != null) UnityEngine.Object.Destroy(tintOverlays[i].spineMaterial);
                    tintOverlays.RemoveAt(i);
                }
            }

            Camera[] cameras = Camera.allCameras;
            for (int c = 0; c < cameras.Length; c++)
            {
                Camera cam = cameras[c];
                if (cam == null || !cam.enabled || !cam.gameObject.activeInHierarchy) continue;
                // Skips orthographic cameras with negative depth.
                if (cam.orthographic && cam.depth < 0f) continue;

                bool exists = false;
                for (int i = 0; i < tintOverlays.Count; i++)
                {
                    if (tintOverlays[i].camera == cam) { exists = true; break; }
                }
                if (exists) continue;

                GameObject quad = new GameObject("SandevistanTintOverlay");
                quad.transform.SetParent(cam.transform, false);
                // Placed just beyond the near plane and sized to the frustum there. With near 0.01
                // and a 90° FOV, distance is 0.03 and height is 0.06; at aspect 1.78 the width is
                // about 0.107.
                float distance = Mathf.Max(0.01f, cam.nearClipPlane + 0.02f);
                quad.transform.localPosition = new Vector3(0f, 0f, distance);
                quad.transform.localRotation = Quaternion.identity;
                float halfAngle = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
                float height = 2f * distance * Mathf.Tan(halfAngle);
                float width = height * cam.aspect;
                // The 1.25 margin covers the view edges with room to spare.
                quad.transform.localScale = new Vector3(width * 1.25f, height * 1.25f, 1f);

                MeshFilter mf = quad.AddComponent<MeshFilter>();
                mf.sharedMesh = BuildUnitQuad();
                MeshRenderer mr = quad.AddComponent<MeshRenderer>();
                Material mat = CreateTintMaterial();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Highest sorting order, so the quad sorts last among renderers sharing its queue.
                mr.sortingOrder = short.MaxValue;
                // Hidden until a tint or flash needs it.
                quad.SetActive(false);

                GameObject edgeQuad = new GameObject("SandevistanEdgeBlur");
                edgeQuad.transform.SetParent(cam.transform, false);
                edgeQuad.transform.localPosition = new Vector3(0f, 0f, distance);
                edgeQuad.transform.localRotation = Quaternion.identity;
                edgeQuad.transform.localScale = new Vector3(width * 1.02f, height * 1.02f, 1f);
                edgeQuad.AddComponent<MeshFilter>().sharedMesh = BuildUnitQuad();
                MeshRenderer er = edgeQuad.AddComponent<MeshRenderer>();
                Material em = CreateTintMaterial();
                // The vignette's white texels with radial alpha make this quad dark only toward
                // the screen edges, scaled by its material color.
                Texture2D vignette = GetVignetteTexture();
                if (vignette != null)
                {
                    if (em.HasProperty("_BaseMap")) em.SetTexture("_BaseMap", vignette);
                    if (em.HasProperty("_MainTex")) em.SetTexture("_MainTex", vignette);
                }
                em.renderQueue = 5000;
                er.sharedMaterial = em;
                er.shadowCastingMode = ShadowCastingMode.Off;
                er.receiveShadows = false;
                er.sortingOrder = short.MaxValue;
                edgeQuad.SetActive(false);

                GameObject spineQuad = new GameObject("SandevistanSpineFlash");
                spineQuad.transform.SetParent(cam.transform, false);
                spineQuad.transform.localPosition = new Vector3(0f, 0f, distance);
                spineQuad.transform.localRotation = Quaternion.identity;
                spineQuad.transform.localScale = new Vector3(width * 1.02f, height * 1.02f, 1f);
                spineQuad.AddComponent<MeshFilter>().sharedMesh = BuildUnitQuad();
                MeshRenderer sr = spineQuad.AddComponent<MeshRenderer>();
                Material sMat = CreateTintMaterial();
                sMat.renderQueue = 5000;
                sr.sharedMaterial = sMat;
                sr.shadowCastingMode = ShadowCastingMode.Off;
                sr.receiveShadows = false;
                sr.sortingOrder = short.MaxValue;
                spineQuad.SetActive(false);

                tintOverlays.Add(new TintOverlay { camera = cam, quad = quad, material = mat,
                    edgeQuad = edgeQuad, edgeMaterial = em, spineQuad = spineQuad, spineMaterial = sMat });
                if (debugPref.Value) MelonLogger.Msg("Tint overlay attached to camera: " + cam.name);
            }
        }

        private static Mesh unitQuadMesh;

        /// <summary>
        /// Returns a single shared 1 × 1 quad mesh centered on the origin in the XY plane, created
        /// on first use and reused by every overlay quad.
        /// </summary>
        private static Mesh BuildUnitQuad()
        {
            if (unitQuadMesh != null) return unitQuadMesh;
            unitQuadMesh = new Mesh();
            unitQuadMesh.name = "SandevistanTintQuad";
            unitQuadMesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f)
            };
            unitQuadMesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // The winding is clockwise as seen from a camera looking down +Z, which is Unity's
            // front-face order; the tint material also turns culling off.
            unitQuadMesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            unitQuadMesh.RecalculateNormals();
            unitQuadMesh.RecalculateBounds();
            return unitQuadMesh;
        }

        private Material tintMaterialTemplate;

        /// <summary>
        /// Creates a transparent, unculled, ZWrite-off material at queue 5000, after ordinary
        /// transparent geometry at 3000. The shader template is found once, with UI/Default added
        /// as an extra fallback.
        /// </summary>
        private Material CreateTintMaterial()
        {
            if (tintMaterialTemplate == null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) shader = Shader.Find("Unlit/Transparent");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("UI/Default");
                if (shader == null) shader = Shader.Find("Standard");
                tintMaterialTemplate = new Material(shader);
                tintMaterialTemplate.name = "SandevistanTintMatTemplate";
            }
            Material mat = new Material(tintMaterialTemplate);
            if (mat.HasProperty("_Surface"))
            {
                mat.SetFloat("_Surface", 1f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.SetOverrideTag("RenderType", "Transparent");
            }
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            mat.renderQueue = 5000;
            // Starts fully transparent, so a freshly attached quad shows nothing until a caller
            // raises the alpha.
            SetMaterialColor(mat, new Color(TintColor.r, TintColor.g, TintColor.b, 0f));
            return mat;
        }

        /// <summary>
        /// Fades the green overlay in or out over 0.12 real seconds and keeps each tint quad sized
        /// to its camera. The fog and ambient settings are saved before the first tinted frame and
        /// written back once the fade reaches zero.
        /// </summary>
        private void SetTintActive(bool active)
        {
            float strength = Mathf.Clamp01(worldTintStrengthPref.Value);
            bool wantTint = active && strength > 0.01f;

            // Saved only once per tint session, so the values written back are those from before
            // it began.
            if (wantTint && !fogSaved)
            {
                savedFog = RenderSettings.fog;
                savedFogColor = RenderSettings.fogColor;
                savedFogDensity = RenderSettings.fogDensity;
                savedFogMode = RenderSettings.fogMode;
                savedAmbient = RenderSettings.ambientLight;
                savedAmbientIntensity = RenderSettings.ambientIntensity;
                fogSaved = true;
            }

            const float tintFadeDuration = 0.12f;
            // At 90 fps, dt ≈ 0.0111 gives a step of about 0.093, so a full fade takes about 11
            // frames.
            float step = Time.unscaledDeltaTime / Mathf.Max(0.01f, tintFadeDuration);
            tintFade = Mathf.MoveTowards(tintFade, wantTint ? 1f : 0f, step);

            if (tintFade > 0.001f && fogSaved)
            {
                float factor = strength * tintFade;
                // Overlay alpha peaks at 0.55 × strength, which is 0.44 at the default 0.8.
                Color overlayColor = new Color(TintColor.r, TintColor.g, TintColor.b, factor * 0.55f);
                for (int i = 0; i < tintOverlays.Count; i++)
                {
                    var overlay = tintOverlays[i];
                    if (overlay.quad == null) continue;
                    // While a flash plays, this quad and material show the flash frames, so the
                    // tint leaves them alone.
                    if (spinePlaying) continue;
                    overlay.quad.SetActive(true);
                    if (overlay.camera != null)
                    {
                        // Refitted every frame because the camera's FOV, near plane or aspect may
                        // change.
                        float distance = Mathf.Max(0.01f, overlay.camera.nearClipPlane + 0.02f);
                        overlay.quad.transform.localPosition = new Vector3(0f, 0f, distance);
                        float halfAngle = overlay.camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
                        float height = 2f * distance * Mathf.Tan(halfAngle);
                        float width = height * overlay.camera.aspect;
                        overlay.quad.transform.localScale = new Vector3(width * 1.25f, height * 1.25f, 1f);
                    }
                    if (overlay.material != null) SetMaterialColor(overlay.material, overlayColor);
                }
                if (!tintActive && debugPref.Value)
                    MelonLogger.Msg("World tint ON (smooth fade) strength=" + strength.ToString("0.00") +
                                    " overlays=" + tintOverlays.Count);
                tintActive = true;
            }
            else if (!wantTint && tintFade <= 0.001f)
            {
                // The quad is hidden only after the fade has fully reached zero, and only when no
                // flash is using it.
                for (int i = 0; i < tintOverlays.Count; i++)
                {
                    if (tintOverlays[i].quad != null && !spinePlaying) tintOverlays[i].quad.SetActive(false);
                }
                // Writes the saved fog and ambient values back and ends the tint session.
                if (fogSaved)
                {
                    RenderSettings.fog = savedFog;
                    RenderSettings.fogColor = savedFogColor;
                    RenderSettings.fogDensity = savedFogDensity;
                    RenderSettings.fogMode = savedFogMode;
                    RenderSettings.ambientLight = savedAmbient;
                    RenderSettings.ambientIntensity = savedAmbientIntensity;
                    fogSaved = false;
                }
                if (tintActive && debugPref.Value) MelonLogger.Msg("World tint OFF");
                tintActive = false;
            }
        }

        /// <summary>
        /// Builds once a 128 × 128 white texture whose alpha rises from the center to the corners.
        /// Clamp wrapping keeps the edges from repeating across the quad. A failure is logged and
        /// returns null, so the edge quad then has no texture.
        /// </summary>
        private Texture2D GetVignetteTexture()
        {
            if (vignetteTexture != null) return vignetteTexture;
            try
            {
                const int size = 128;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.name = "SandevistanEdgeBlurTex";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                Il2CppStructArray<Color32> pixels = new Il2CppStructArray<Color32>(size * size);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float u = (x + 0.5f) / size * 2f - 1f;
                        float v = (y + 0.5f) / size * 2f - 1f;
                        // Distance is divided by √2 so the corners reach 1. Alpha is zero inside
                        // 0.28 and eases to full at the corners; at the middle of an edge, dist ≈
                        // 0.707 gives t ≈ 0.593, smoothstep ≈ 0.638 and alpha 163.
                        float dist = Mathf.Sqrt(u * u + v * v) / 1.4142f;
                        float t = Mathf.Clamp01((dist - 0.28f) / 0.72f);
                        t = t * t * (3f - 2f * t);
                        byte a = (byte)Mathf.RoundToInt(t * 255f);
                        pixels[y * size + x] = new Color32(255, 255, 255, a);
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                vignetteTexture = tex;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Edge blur texture failed: " + ex.Message);
            }
            return vignetteTexture;
        }

        /// <summary>
        /// Stamps a Gaussian blob val × exp(−1.5 d² / r²) into a SpineW × SpineH buffer within a
        /// box of ±2.2 r, clipped to the buffer. At d = r the value is about 0.22 × val.
        /// </summary>
        private static void SpineDot(float[] b, float x, float y, float r, float val)
        {
            int x0 = Mathf.Max(0, Mathf.FloorToInt(x - r * 2.2f));
            int x1 = Mathf.Min(SpineW - 1, Mathf.CeilToInt(x + r * 2.2f));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(y - r * 2.2f));
            int y1 = Mathf.Min(SpineH - 1, Mathf.CeilToInt(y + r * 2.2f));
            float inv = 1f / (r * r);
            for (int yy = y0; yy <= y1; yy++)
            {
                float dy = yy - y;
                for (int xx = x0; xx <= x1; xx++)
                {
                    float dx = xx - x;
                    float v = val * Mathf.Exp(-(dx * dx + dy * dy) * inv * 1.5f);
                    int i = yy * SpineW + xx;
                    // Keeping the maximum rather than the sum means crossing strokes do not
                    // brighten where they overlap.
                    if (v > b[i]) b[i] = v;
                }
            }
        }

        /// <summary>
        /// Draws a line given in normalized coordinates as a row of blobs. y is flipped, so 0 is
        /// the top row of the texture. Points whose normalized y exceeds sweep are skipped, which
        /// reveals the drawing from the top down as sweep grows.
        /// </summary>
        private static void SpineLine(float[] b, float xa, float ya, float xb, float yb, float r, float val, float sweep)
        {
            float x1 = xa * (SpineW - 1), y1 = (1f - ya) * (SpineH - 1);
            float x2 = xb * (SpineW - 1), y2 = (1f - yb) * (SpineH - 1);
            float len = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            // Blob spacing is max(0.8, r/2) pixels. A line across the full 319-pixel width with r
            // = 3 takes 213 steps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(0.8f, r * 0.5f)));
            for (int s = 0; s <= steps; s++)
            {
                float k = (float)s / steps;
                if (Mathf.Lerp(ya, yb, k) > sweep) continue;
                SpineDot(b, Mathf.Lerp(x1, x2, k), Mathf.Lerp(y1, y2, k), r, val);
            }
        }

        /// <summary>
        /// Draws consecutive points as connected line segments; fewer than two points draw nothing.
        /// </summary>
        private static void SpinePoly(float[] b, List<Vector2> pts, float r, float val, float sweep)
        {
            for (int i = 0; i < pts.Count - 1; i++)
                SpineLine(b, pts[i].x, pts[i].y, pts[i + 1].x, pts[i + 1].y, r, val, sweep);
        }

        /// <summary>
        /// Separable box blur with running sums: a horizontal pass into tmp, then a vertical pass
        /// into dst, with edge pixels clamped. Radius 3 averages a 7-pixel window. tmp is
        /// overwritten, and src must not be the same array as tmp.
        /// </summary>
        private static void SpineBlur(float[] src, float[] dst, float[] tmp, int radius)
        {
            int w = SpineW, h = SpineH;
            float inv = 1f / (radius * 2 + 1);
            for (int yy = 0; yy < h; yy++)
            {
                float sum = 0f;
                // Seeds the window centered on the first pixel, repeating the edge pixel for
                // positions outside the row.
                for (int k = -radius; k <= radius; k++) sum += src[yy * w + Mathf.Clamp(k, 0, w - 1)];
                for (int xx = 0; xx < w; xx++)
                {
                    tmp[yy * w + xx] = sum * inv;
                    // Slides the window by one pixel, adding the entering sample and removing the
                    // leaving one.
                    sum += src[yy * w + Mathf.Min(w - 1, xx + radius + 1)] - src[yy * w + Mathf.Max(0, xx - radius)];
                }
            }
            for (int xx = 0; xx < w; xx++)
            {
                float sum = 0f;
                for (int k = -radius; k <= radius; k++) sum += tmp[Mathf.Clamp(k, 0, h - 1) * w + xx];
                for (int yy = 0; yy < h; yy++)
                {
                    dst[yy * w + xx] = sum * inv;
                    sum += tmp[Mathf.Min(h - 1, yy + radius + 1) * w + xx] - tmp[Mathf.Max(0, yy - radius) * w + xx];
                }
            }
        }

        /// <summary>
        /// Draws one flash frame procedurally and appends it to spineFrames. Frames before
        /// SpineGlitchFrames reveal the figure top-down through a growing sweep. Later pulse frames
        /// draw it whole with a chromatic split and shifted bands. Any exception sets
        /// spineBuildFailed, which stops further frame building.
        /// </summary>
        private void BuildSpineFrame(int index)
        {
            try
            {
                bool pulse = index >= SpineGlitchFrames;
                int pulseIndex = pulse ? index - SpineGlitchFrames : 0;
                float sweep = pulse ? 2f : Mathf.Lerp(0.02f, 1.08f, index / (float)(SpineGlitchFrames - 1));

                float[] raw = new float[SpineW * SpineH];
                // The fixed seed makes every frame draw identical random strokes, so only the
                // sweep and glitch differ from frame to frame.
                System.Random rng = new System.Random(7);

                // The outline and ribs are mirrored by running once with side −1 and once with +1.
                for (int side = -1; side <= 1; side += 2)
                {
                    List<Vector2> trap = new List<Vector2>();
                    trap.Add(new Vector2(0.5f + side * 0.12f, 0.05f));
                    trap.Add(new Vector2(0.5f + side * 0.30f, 0.04f));
                    trap.Add(new Vector2(0.5f + side * 0.42f, 0.12f));
                    trap.Add(new Vector2(0.5f + side * 0.47f, 0.30f));
                    trap.Add(new Vector2(0.5f + side * 0.45f, 0.60f));
                    trap.Add(new Vector2(0.5f + side * 0.38f, 0.96f));
                    SpinePoly(raw, trap, 3f, 0.9f, sweep);

                    SpineLine(raw, 0.5f, 0.10f, 0.5f + side * 0.30f, 0.17f, 1.8f, 0.85f, sweep);
                    for (int r = 0; r < 10; r++)
                    {
                        float ribY = 0.16f + r * 0.062f;
                        float arc = 0.30f + 0.10f * Mathf.Sin(Mathf.PI * (r + 1) / 11f);
                        List<Vector2> rib = new List<Vector2>();
                        for (int k = 0; k <= 22; k++)
                        {
                            float k2 = k / 22f;
                            rib.Add(new Vector2(
                                0.5f + side * (0.03f + arc * Mathf.Sin(k2 * 1.45f)),
                                ribY + 0.20f * k2 * k2 + 0.02f * Mathf.Sin(k2 * 3f)));
                        }
                        SpinePoly(raw, rib, 1.2f, 0.85f, sweep);
                    }
                }

                // A center line plus 14 pairs of short crossbars spaced 0.066 apart.
                SpineLine(raw, 0.5f, 0.04f, 0.5f, 1.0f, 1.3f, 0.4f, sweep);
                for (int v = 0; v < 14; v++)
                {
                    float vy = 0.07f + v * 0.066f;
                    SpineLine(raw, 0.488f, vy, 0.512f, vy, 2.4f, 0.8f, sweep);
                    SpineLine(raw, 0.475f, vy + 0.012f, 0.525f, vy + 0.012f, 1.1f, 0.5f, sweep);
                }

                // Thirty strokes start on either side of the center and wander in 0.02 steps with
                // a randomly drifting heading.
                for (int n = 0; n < 30; n++)
                {
                    float startX = 0.5f + (rng.Next(2) == 0 ? -1f : 1f) * (0.08f + (float)rng.NextDouble() * 0.32f);
                    float startY = 0.15f + (float)rng.NextDouble() * 0.75f;
                    float a = (float)rng.NextDouble() * 6.2832f;
                    List<Vector2> vein = new List<Vector2>();
                    vein.Add(new Vector2(startX, startY));
                    for (int k = 0; k < 18; k++)
                    {
                        a += ((float)rng.NextDouble() - 0.5f) * 1.2f;
                        startX += Mathf.Cos(a) * 0.02f;
                        startY += Mathf.Sin(a) * 0.02f;
                        vein.Add(new Vector2(startX, startY));
                    }
                    SpinePoly(raw, vein, 0.8f, 0.5f, sweep);
                }
                if (!pulse && index < -1)
                    SpineLine(raw, 0.1f, sweep, 0.9f, sweep, 3f, 0.85f, 2f);

                // Two blur radii applied in sequence give a tight halo and a wide glow.
                float[] blurMid = new float[SpineW * SpineH];
                float[] blurBig = new float[SpineW * SpineH];
                float[] tmp = new float[SpineW * SpineH];
                SpineBlur(raw, blurMid, tmp, 3);
                SpineBlur(blurMid, blurBig, tmp, 7);

                Il2CppStructArray<Color32> pixels = new Il2CppStructArray<Color32>(SpineW * SpineH);
                if (!pulse)
                {
                    for (int i = 0; i < raw.Length; i++)
                    {
                        // The sharp strokes plus both halos, capped at 1.
                        float v = Mathf.Min(1f, raw[i] * 1.0f + blurMid[i] * 0.7f + blurBig[i] * 0.9f);
                        // Brightness above 0.85 moves the cyan-green base toward white, reaching
                        // pure white at 1.15.
                        float core = Mathf.Clamp01((v - 0.85f) / 0.30f);
                        float cr = Mathf.Lerp(0.10f, 1f, core);
                        float cg = Mathf.Lerp(0.95f, 1f, core);
                        float cb = Mathf.Lerp(0.85f, 1f, core);
                        float al = Mathf.Clamp01(v * 1.15f);
                        pixels[i] = new Color32((byte)(cr * 255f), (byte)(cg * 255f), (byte)(cb * 255f), (byte)(al * 255f));
                    }
                }
                else
                {
                    float[] sval = new float[raw.Length];
                    for (int i = 0; i < raw.Length; i++)
                        sval[i] = Mathf.Min(1f, raw[i] * 1.0f + blurMid[i] * 0.7f + blurBig[i] * 0.9f);

                    // Up to three horizontal bands of rows are shifted 8–37 px left or right; the
                    // seed depends on pulseIndex, so each pulse frame has its own pattern.
                    int[] xShift = new int[SpineH];
                    System.Random glitchRandom = new System.Random(100 + pulseIndex * 17);
                    for (int b = 0; b < 3; b++)
                    {
                        int start = glitchRandom.Next(SpineH - 40);
                        int len = 10 + glitchRandom.Next(30);
                        int dir = (glitchRandom.Next(2) == 0 ? -1 : 1) * (8 + glitchRandom.Next(30));
                        for (int yy = start; yy < start + len && yy < SpineH; yy++)
                            xShift[yy] = dir;
                    }
                    // The red and blue samples are taken sep pixels to either side of green, and
                    // the split widens by 2 px per pulse frame.
                    int sep = 5 + pulseIndex * 2;

                    for (int yy = 0; yy < SpineH; yy++)
                    {
                        for (int xx = 0; xx < SpineW; xx++)
                        {
                            int sx = xx - xShift[yy];
                            float r2 = sval[yy * SpineW + Mathf.Clamp(sx - sep, 0, SpineW - 1)];
                            float g2 = sval[yy * SpineW + Mathf.Clamp(sx, 0, SpineW - 1)];
                            float b2 = sval[yy * SpineW + Mathf.Clamp(sx + sep, 0, SpineW - 1)];
                            float red = r2 + g2 * 0.15f;
                            float green = g2 * 0.28f + Mathf.Min(r2, b2) * 0.7f;
                            float blue = b2 * 0.85f;
                            // Dims a strip within 3% of the center column to 25%, easing back to
                            // full brightness by 12% from the center.
                            float edgeMask = Mathf.Clamp01((Mathf.Abs((xx + 0.5f) / SpineW - 0.5f) - 0.03f) / 0.09f);
                            float em = 0.25f + 0.75f * (edgeMask * edgeMask * (3f - 2f * edgeMask));
                            red *= em; green *= em; blue *= em;
                            // Dividing by the strongest channel keeps the hue and moves the
                            // brightness into alpha, scaled 1.1× and capped.
                            float mx = Mathf.Clamp01(Mathf.Max(red, Mathf.Max(green, blue)) * 1.1f);
                            float inv = mx > 0.001f ? 1f / mx : 0f;
                            pixels[yy * SpineW + xx] = new Color32(
                                (byte)(Mathf.Clamp01(red * inv) * 255f),
                                (byte)(Mathf.Clamp01(green * inv) * 255f),
                                (byte)(Mathf.Clamp01(blue * inv) * 255f),
                                (byte)(mx * 255f));
                        }
                    }
                }

                Texture2D tex = new Texture2D(SpineW, SpineH, TextureFormat.RGBA32, false);
                tex.name = "SandevistanSpineFrame" + index;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                spineFrames.Add(tex);
            }
            catch (Exception ex)
            {
                spineBuildFailed = true;
                MelonLogger.Warning("Spine flash disabled (frame build failed): " + ex.Message);
            }
        }

        private const int SpineW = 320, SpineH = 200;
        private const int SpineFrameCount = 0, SpineGlitchFrames = 0, SpineTotalFrames = 0;
        /// <summary>
        /// SpineDuration is the whole flash in real seconds; SpineCooldown is the minimum real time
        /// between starts.
        /// </summary>
        private const float SpineDuration = 1.5f, SpineCooldown = 4f;
        /// <summary>
        /// The embedded resource holds GifFrameCount raw RGB frames of GifW × GifH, 3 bytes per
        /// pixel, stored back to back: 419,814 bytes per frame and 13,434,048 for all 32.
        /// </summary>
        private const int GifW = 498, GifH = 281, GifFrameCount = 32;
        /// <summary>
        /// Size of each frame texture. The source frame is letterboxed inside it.
        /// </summary>
        private const int CanvasW = 1000, CanvasH = 562;
        private const float GifCanvasFraction = 0.47f, GifFps = 25f;
        private Texture2D vignetteTexture;
        private readonly List<Texture2D> gifFrames = new List<Texture2D>();
        private readonly List<Texture2D> spineFrames = new List<Texture2D>();
        private byte[] gifRaw;
        private bool gifFailed;
        private float spineLastTrigger = -100f;
        private bool spineBuildFailed;
        private bool spinePlaying;
        private bool spineShown;
        private float spineStart;

        /// <summary>
        /// Decompresses the embedded gzip resource once, then upsamples up to perUpdate frames onto
        /// the letterbox canvas and appends them to gifFrames. After the last frame, the raw bytes
        /// are released. An exception sets gifFailed, which stops further attempts.
        /// </summary>
        private void BuildGifFrames(int perUpdate)
        {
            try
            {
                if (gifRaw == null)
                {
                    using (System.IO.Stream stream = typeof(Main).Assembly.GetManifestResourceStream("SandevistanAfterimage.spine_gif.bin"))
                    {
                        if (stream == null) throw new Exception("embedded GIF resource missing");
                        using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            gz.CopyTo(ms);
                            gifRaw = ms.ToArray();
                        }
                    }
                    // Checks the decompressed length up front, so indexing any frame later stays
                    // in range.
                    if (gifRaw.Length < GifW * GifH * 3 * GifFrameCount) throw new Exception("GIF resource too small");
                }

                for (int step = 0; step < perUpdate && gifFrames.Count < GifFrameCount; step++)
                {
                    int f = gifFrames.Count;
                    int frameOffset = f * GifW * GifH * 3;
                    // The image takes 47% of the canvas width: 470 × about 265.2 px on the 1000 ×
                    // 562 canvas, with its top-left corner at about (265, 148.4).
                    Il2CppStructArray<Color32> pixels = new Il2CppStructArray<Color32>(CanvasW * CanvasH);
                    float visW = CanvasW * GifCanvasFraction;
                    float visH = visW * GifH / GifW;
                    float visX0 = (CanvasW - visW) / 2f;
                    float visY0 = (CanvasH - visH) / 2f;
                    Color32 bg = new Color32(0, 0, 0, 255);

                    for (int cy = 0; cy < CanvasH; cy++)
                    {
                        float gy = (cy - visY0) / visH;
                        for (int cx = 0; cx < CanvasW; cx++)
                        {
                            float gx = (cx - visX0) / visW;
                            // Canvas pixels outside the image become opaque black.
                            if (gx < 0f || gx >= 1f || gy < 0f || gy >= 1f)
                            {
                                pixels[cy * CanvasW + cx] = bg;
                                continue;
                            }
                            // Bilinear sampling between the four nearest source pixels, with
                            // neighbors clamped at the right and bottom edges.
                            float sx = gx * (GifW - 1), sy = gy * (GifH - 1);
                            int x0 = (int)sx, y0 = (int)sy;
                            int x1 = Mathf.Min(x0 + 1, GifW - 1), y1 = Mathf.Min(y0 + 1, GifH - 1);
                            float fx = sx - x0, fy = sy - y0;
                            int i00 = frameOffset + (y0 * GifW + x0) * 3;
                            int i10 = frameOffset + (y0 * GifW + x1) * 3;
                            int i01 = frameOffset + (y1 * GifW + x0) * 3;
                            int i11 = frameOffset + (y1 * GifW + x1) * 3;
                            byte r = (byte)((gifRaw[i00] * (1f - fx) + gifRaw[i10] * fx) * (1f - fy) + (gifRaw[i01] * (1f - fx) + gifRaw[i11] * fx) * fy);
                            byte g = (byte)((gifRaw[i00 + 1] * (1f - fx) + gifRaw[i10 + 1] * fx) * (1f - fy) + (gifRaw[i01 + 1] * (1f - fx) + gifRaw[i11 + 1] * fx) * fy);
                            byte b = (byte)((gifRaw[i00 + 2] * (1f - fx) + gifRaw[i10 + 2] * fx) * (1f - fy) + (gifRaw[i01 + 2] * (1f - fx) + gifRaw[i11 + 2] * fx) * fy);
                            pixels[cy * CanvasW + cx] = new Color32(r, g, b, 255);
                        }
                    }

                    Texture2D tex = new Texture2D(CanvasW, CanvasH, TextureFormat.RGBA32, false);
                    tex.name = "SandevistanGifFrame" + f;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.SetPixels32(pixels);
                    tex.Apply(false, true);
                    gifFrames.Add(tex);
                }

                if (gifFrames.Count >= GifFrameCount)
                {
                    // Frees the decompressed bytes once every frame exists.
                    gifRaw = null;
                    MelonLogger.Msg("Spine GIF ready (" + GifFrameCount + " frames)");
                }
            }
            catch (Exception ex)
            {
                gifFailed = true;
                MelonLogger.Warning("Spine GIF disabled: " + ex.Message);
            }
        }

        private string musicDir;
        /// <summary>
        /// Track number to full path. Numbers run contiguously from 1, so 0 can mean no track.
        /// </summary>
        private readonly Dictionary<int, string> musicPaths = new Dictionary<int, string>();
        private GameObject musicObject;
        private AudioSource musicSource;
        private AudioClip musicClip;
        /// <summary>
        /// Track number of musicClip, or −1 when no clip is loaded.
        /// </summary>
        private int musicClipTrack = -1;
        /// <summary>
        /// The last track whose load failed. UpdateMusic will not retry it until SelectSong clears
        /// this.
        /// </summary>
        private int musicFailedTrack = -1;
        /// <summary>
        /// Track chosen for *random* mode; 0 means none is chosen yet.
        /// </summary>
        private int randomNext;
        /// <summary>
        /// Current music fade from 0 to 1, multiplied by the volume preference.
        /// </summary>
        private float musicFade;
        private bool musicWasSlow;
        private bool musicEmptyLogged;
        /// <summary>
        /// Result of the one-time reflection search; audioImportSearched stops the search from
        /// running again.
        /// </summary>
        private System.Reflection.MethodInfo audioImportLoadMethod;
        private bool audioImportSearched;

        /// <summary>
        /// Collects mp3 files from the mod folder and a few other music folders, searching
        /// subfolders too. It sorts them by path, ignoring case, keeps the first path for each file
        /// name, and numbers them from 1. If the music folder is unset or missing, the list is left
        /// empty.
        /// </summary>
        private void RefreshMusicFiles()
        {
            musicPaths.Clear();
            if (string.IsNullOrEmpty(musicDir) || !System.IO.Directory.Exists(musicDir)) return;

            List<string> files = new List<string>();
            string modsDir = null;
            try { modsDir = MelonLoader.Utils.MelonEnvironment.ModsDirectory; } catch (Exception) { }
            string modUserDir = System.IO.Path.GetDirectoryName(musicDir);
            string userDataDir = System.IO.Path.GetDirectoryName(modUserDir);
            string gameRootDir = System.IO.Path.GetDirectoryName(userDataDir);
            // The first root is the parent of the Music folder, so its search also covers Music
            // itself. Missing or null roots are skipped below.
            string[] roots = new string[] {
                modUserDir,
                System.IO.Path.Combine(userDataDir, "Music"),
                System.IO.Path.Combine(gameRootDir, "Music"),
                modsDir == null ? null : System.IO.Path.Combine(modsDir, "SandevistanAfterimage"),
                modsDir == null ? null : System.IO.Path.Combine(modsDir, "Music")
            };
            for (int r = 0; r < roots.Length; r++)
            {
                try
                {
                    string root = roots[r];
                    if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) continue;
                    files.AddRange(System.IO.Directory.GetFiles(root, "*.mp3", System.IO.SearchOption.AllDirectories));
                }
                catch (Exception) { }
            }
            // The empty-result warning is logged only once per session.
            if (files.Count == 0 && !musicEmptyLogged)
            {
                musicEmptyLogged = true;
                string[] all = System.IO.Directory.GetFiles(musicDir);
                MelonLogger.Warning("No .mp3 files found. Music folder contains " + all.Length + " file(s)" +
                                    (all.Length > 0 ? ": " + System.IO.Path.GetFileName(all[0]) : "") +
                                    ". Searched: " + string.Join(" | ", roots));
            }
            // Sorting first means that when two folders hold the same file name, the path that
            // sorts earlier wins.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int next = 1;
            for (int t = 0; t < files.Count; t++)
            {
                string fileName = System.IO.Path.GetFileName(files[t]);
                if (!seen.Add(fileName)) continue;
                musicPaths[next++] = files[t];
            }
        }

        /// <summary>
        /// Finds a track by file name, ignoring case. It returns 0 when no track matches, which
        /// UpdateMusic treats as silence.
        /// </summary>
        private int IndexOfSong(string fileName)
        {
            foreach (KeyValuePair<int, string> pair in musicPaths)
            {
                if (string.Equals(System.IO.Path.GetFileName(pair.Value), fileName, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            }
            return 0;
        }

        /// <summary>
        /// Unity's integer Range excludes its maximum, so this yields 1 through Count, or 0 when
        /// there are no tracks.
        /// </summary>
        private int PickRandomTrack()
        {
            if (musicPaths.Count == 0) return 0;
            return UnityEngine.Random.Range(1, musicPaths.Count + 1);
        }

        /// <summary>
        /// Loads a track synchronously through AudioImportLib and makes it the pending clip. Any
        /// failure records musicFailedTrack, so UpdateMusic does not try the same track again every
        /// frame.
        /// </summary>
        private void StartMusicLoad(int track)
        {
            string path;
            if (!musicPaths.TryGetValue(track, out path))
            {
                musicFailedTrack = track;
                MelonLogger.Warning("Music track " + track + " not found.");
                return;
            }
            try
            {
                MelonLogger.Msg("Loading music: " + System.IO.Path.GetFileName(path));
                AudioClip clip = LoadClipViaAudioImportLib(path);
                if (clip == null)
                {
                    musicFailedTrack = track;
                    MelonLogger.Warning("Music track " + track.ToString("00") + " could not be loaded (see messages above).");
                    return;
                }

                if (musicClip != null)
                {
                    // The previous clip is destroyed only when it is not the one currently
                    // assigned to the source. The playing clip is swapped in UpdateMusic once it
                    // has faded out, and destroyed there.
                    if (musicSource == null || musicSource.clip != musicClip) UnityEngine.Object.Destroy(musicClip);
                }
                // Keeps Resources.UnloadUnusedAssets from unloading the clip while it is not
                // playing.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                musicClip = clip;
                musicClipTrack = track;
                MelonLogger.Msg("Music ready: track " + track.ToString("00") + " length=" + clip.length.ToString("0.0") + "s");
            }
            catch (Exception ex)
            {
                musicFailedTrack = track;
                Exception e = ex.InnerException != null ? ex.InnerException : ex;
                MelonLogger.Warning("Music load failed: " + e.Message);
            }
        }

        // mp3 import is provided by the AudioImportLib mod. It is reached purely through
        // reflection so nothing has to be referenced or versioned here.
        private AudioClip LoadClipViaAudioImportLib(string path)
        {
            // The search runs only once; if it finds nothing, every later call returns null right
            // away.
            if (!audioImportSearched)
            {
                audioImportSearched = true;
                System.Reflection.Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < asms.Length && audioImportLoadMethod == null; a++)
                {
                    if (asms[a].GetName().Name != "AudioImportLib") continue;
                    Type[] types;
                    // A partial type load returns the loadable types with null gaps, which are
                    // skipped below.
                    try { types = asms[a].GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException rex) { types = rex.Types; }
                    for (int i = 0; i < types.Length && audioImportLoadMethod == null; i++)
                    {
                        Type type = types[i];
                        if (type == null) continue;
                        System.Reflection.MethodInfo[] methods = type.GetMethods(
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        for (int m = 0; m < methods.Length; m++)
                        {
                            if (methods[m].Name != "LoadAudioClip") continue;
                            System.Reflection.ParameterInfo[] ps = methods[m].GetParameters();
                            if (ps.Length >= 1 && ps[0].ParameterType == typeof(string))
                            {
                                audioImportLoadMethod = methods[m];
                                MelonLogger.Msg("AudioImportLib found: " + type.FullName + "." + methods[m].Name +
                                                "(" + ps.Length + " params)");
                                break;
                            }
                        }
                    }
                }
                if (audioImportLoadMethod == null)
                    MelonLogger.Warning("AudioImportLib was not found or has no LoadAudioClip method - music needs the AudioImportLib mod in your Mods folder.");
            }
            if (audioImportLoadMethod == null) return null;

            System.Reflection.ParameterInfo[] parameters = audioImportLoadMethod.GetParameters();
            // The first argument is the path. Extra bool parameters get false, others their
            // declared default, and the rest null.
            object[] args = new object[parameters.Length];
            args[0] = path;
            for (int i = 1; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType == typeof(bool)) args[i] = false;
                else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                else args[i] = null;
            }
            object result = audioImportLoadMethod.Invoke(null, args);
            AudioClip clip = result as AudioClip;
            if (clip == null && result != null)
                MelonLogger.Warning("AudioImportLib returned " + result.GetType().FullName + ", expected AudioClip.");
            return clip;
        }

        /// <summary>
        /// Chooses the wanted track from the song preference and loads it if needed. It creates a
        /// looping 2D AudioSource once a clip is ready, then fades the music in over 0.5 s during
        /// slow motion and out over 1 s afterward. When the clip changes, the swap waits until the
        /// old one has faded fully. Any exception switches music off by clearing the song
        /// preference.
        /// </summary>
        private void UpdateMusic()
        {
            try
            {
                string songChoice = songFilePref.Value ?? "";
                int wantedTrack = 0;
                if (enabledPref.Value && songChoice.Length > 0)
                {
                    if (songChoice == "*random*")
                    {
                        // A random pick stays stable across slow-motion spells until playback
                        // stops; a new one is drawn then or when the old number no longer exists.
                        if (randomNext == 0 || !musicPaths.ContainsKey(randomNext)) randomNext = PickRandomTrack();
                        wantedTrack = randomNext;
                    }
                    else wantedTrack = IndexOfSong(songChoice);
                }

                // Unity's equality reports a destroyed clip as null even though the reference
                // remains, so the track number is reset and the clip reloaded.
                if (musicClipTrack > 0 && musicClip == null)
                {
                    MelonLogger.Msg("Music clip was unloaded by the game; reloading.");
                    musicClip = null;
                    musicClipTrack = -1;
                }

                if (wantedTrack > 0 && musicClipTrack != wantedTrack && musicFailedTrack != wantedTrack)
                    StartMusicLoad(wantedTrack);

                // A timeScale at or below 0.001, as when the game is paused, does not count as
                // slow motion here.
                bool slowMotion = slowMoPref.Value && Time.timeScale > 0.001f &&
                                Time.timeScale < Mathf.Clamp(thresholdPref.Value, 0.01f, 1f);
                bool clipReady = musicClip != null && musicClipTrack == wantedTrack && wantedTrack > 0;
                if (slowMotion && !musicWasSlow)
                    MelonLogger.Msg("Music: slow-mo started. song pref=" + songChoice + " track=" + wantedTrack +
                                    " clipReady=" + clipReady + " tracksFound=" + musicPaths.Count +
                                    " failedTrack=" + musicFailedTrack + " volume=" + musicVolumePref.Value.ToString("0.00"));
                musicWasSlow = slowMotion;

                // The source is created only once a clip is ready. DontDestroyOnLoad keeps it
                // across scene loads, and spatialBlend 0 makes it non-positional.
                if (musicSource == null)
                {
                    if (!clipReady) return;
                    musicObject = new GameObject("SandevistanMusic");
                    UnityEngine.Object.DontDestroyOnLoad(musicObject);
                    musicSource = musicObject.AddComponent<AudioSource>();
                    musicSource.playOnAwake = false;
                    musicSource.loop = true;
                    musicSource.spatialBlend = 0f;
                    musicSource.volume = 0f;
                }

                AudioSource source = musicSource;
                bool clipChanged = source.clip != musicClip;
                // A new clip is allowed only once the old one is silent, so a track switch fades
                // out and then starts fresh.
                float wantFade = (slowMotion && clipReady && (!clipChanged || musicFade <= 0.001f)) ? 1f : 0f;
                if (wantFade > 0f && !source.isPlaying)
                {
                    if (clipChanged)
                    {
                        if (source.clip != null) UnityEngine.Object.Destroy(source.clip);
                        source.clip = musicClip;
                    }
                    // Each slow-motion spell restarts the track from the beginning.
                    source.time = 0f;
                    source.Play();
                    MelonLogger.Msg("Music playing: " + System.IO.Path.GetFileName(musicPaths[musicClipTrack]));
                }

                // At a volume of 0.5, after 0.25 s of fading in the fade is 0.5 and the source
                // plays at 0.25.
                musicFade = Mathf.MoveTowards(musicFade, wantFade, Time.unscaledDeltaTime / (wantFade > 0f ? 0.5f : 1.0f));
                source.volume = musicFade * Mathf.Clamp01(musicVolumePref.Value);
                // Stops only after the fade-out completes. In random mode the next spell then gets
                // a different pick.
                if (wantFade <= 0f && musicFade <= 0.001f && source.isPlaying)
                {
                    source.Stop();
                    if (songChoice == "*random*") randomNext = PickRandomTrack();
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Music update error (music disabled): " + ex.Message);
                // Only the in-memory value is cleared here, so music stays off until a song is
                // chosen again.
                songFilePref.Value = "";
            }
        }

        /// <summary>
        /// Starts the flash when it is enabled, the game is not paused, every frame is built and at
        /// least 4 real seconds have passed since the last start.
        /// </summary>
        private void TriggerSpineFlash()
        {
            if (!spineFlashPref.Value || Time.timeScale < 0.01f) return;
            if (spineFrames.Count < SpineTotalFrames || gifFrames.Count < GifFrameCount)
            {
                MelonLogger.Warning("Spine flash skipped: GIF frames not ready (" + gifFrames.Count + "/" + GifFrameCount + ", failed=" + gifFailed + ")");
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (now - spineLastTrigger < SpineCooldown) return;
            spineLastTrigger = now;
            spineStart = now;
            spinePlaying = true;
            MelonLogger.Msg("Spine flash started");
        }

        /// <summary>
        /// Returns each shared tint quad to its tint state: no texture, transparent green, hidden
        /// unless the tint is active. spineFrame is reset so the next flash assigns frame 0 again.
        /// </summary>
        private void HideSpineFlash()
        {
            for (int i = 0; i < tintOverlays.Count; i++)
            {
                var o = tintOverlays[i];
                if (o.spineQuad != null && o.spineQuad.activeSelf) o.spineQuad.SetActive(false);
                if (o.quad != null && o.material != null)
                {
                    o.material.mainTexture = null;
                    if (o.material.HasProperty("_BaseMap")) o.material.SetTexture("_BaseMap", null);
                    if (o.material.HasProperty("_MainTex")) o.material.SetTexture("_MainTex", null);
                    SetMaterialColor(o.material, new Color(TintColor.r, TintColor.g, TintColor.b, 0f));
                    if (!tintActive) o.quad.SetActive(false);
                }
                o.spineFrame = -1;
            }
            spineShown = false;
        }

        /// <summary>
        /// Plays the flash on each camera's tint quad, not on spineQuad, which is kept hidden.
        /// Frames advance at GifFps, and the quad moves to 0.8 m with the canvas aspect. A disabled
        /// setting or a finished duration hides it and hands the quad back to the tint.
        /// </summary>
        private void UpdateSpineFlash()
        {
            if (!spineFlashPref.Value || !enabledPref.Value) spinePlaying = false;
            if (!spinePlaying)
            {
                if (spineShown) HideSpineFlash();
                return;
            }

            float elapsed = Time.realtimeSinceStartup - spineStart;
            if (elapsed >= SpineDuration)
            {
                spinePlaying = false;
                HideSpineFlash();
                MelonLogger.Msg("Spine flash finished");
                return;
            }

            // 1.5 s at 25 fps would reach frame 37, so the clamp holds the last frame for roughly
            // the final 0.22 s.
            int frame = Mathf.Clamp((int)(elapsed * GifFps), 0, GifFrameCount - 1);
            float intensity;
            float holdEnd = 1.30f;
            // Fades in over 0.05 s, holds until 1.30 s, then fades to 0 at 1.5 s; at 1.4 s the
            // intensity is 0.5.
            if (elapsed < 0.05f) intensity = elapsed / 0.05f;
            else if (elapsed < holdEnd) intensity = 1f;
            else intensity = 1f - (elapsed - holdEnd) / (SpineDuration - holdEnd);
            float a = Mathf.Clamp01(intensity);

            for (int i = 0; i < tintOverlays.Count; i++)
            {
                var o = tintOverlays[i];
                if (o.quad == null || o.material == null) continue;
                if (o.spineQuad != null && o.spineQuad.activeSelf) o.spineQuad.SetActive(false);
                if (!o.quad.activeSelf) o.quad.SetActive(true);
                if (o.spineFrame != frame)
                {
                    Texture2D tex = gifFrames[frame];
                    o.material.mainTexture = tex;
                    if (o.material.HasProperty("_BaseMap")) o.material.SetTexture("_BaseMap", tex);
                    if (o.material.HasProperty("_MainTex")) o.material.SetTexture("_MainTex", tex);
                    o.spineFrame = frame;
                    if (frame == 0 && o.camera != null)
                        MelonLogger.Msg("Spine flash on camera '" + o.camera.name + "' fov=" +
                                        o.camera.fieldOfView.ToString("0.0") + " aspect=" + o.camera.aspect.ToString("0.00") +
                                        " shader=" + o.material.shader.name + " tex=" + tex.width + "x" + tex.height);
                }
                if (o.camera != null)
                {
                    // Sized at 1.6× the frustum height at 0.8 m with the canvas aspect. At a 90°
                    // FOV this gives 2.56 × about 4.56.
                    float distance = 0.8f;
                    float halfAngle = o.camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
                    float height = 2f * distance * Mathf.Tan(halfAngle) * 1.6f;
                    float width = height * CanvasW / CanvasH;
                    o.quad.transform.localPosition = new Vector3(0f, 0f, distance);
                    o.quad.transform.localScale = new Vector3(width, height, 1f);
                }
                // White with alpha a, so the texture shows in its own colors and only its opacity
                // fades.
                SetMaterialColor(o.material, new Color(1f, 1f, 1f, a));
            }
            spineShown = true;
        }

        /// <summary>
        /// Fades the vignette quads over 0.25 s toward the wanted state. A quad is shown only while
        /// the fade is above 0.001 and is refitted to its camera's near-plane frustum on each frame
        /// it is shown.
        /// </summary>
        private void SetEdgeBlur(bool active)
        {
            float strength = 0f;
            bool want = active && strength > 0.01f;
            edgeFade = Mathf.MoveTowards(edgeFade, want ? 1f : 0f, Time.unscaledDeltaTime / 0.25f);
            bool show = edgeFade > 0.001f;
            float speedFactor = Mathf.Clamp01(smoothSpeed / 6f);
            float speedK = 0f;
            float alpha = Mathf.Clamp01(strength * edgeFade * 0.95f * (0.7f + 0.8f * speedK * speedFactor));
            Color col = new Color(0.55f, 0.78f, 0.66f, alpha);
            for (int i = 0; i < tintOverlays.Count; i++)
            {
                var overlay = tintOverlays[i];
                if (overlay.edgeQuad == null) continue;
                if (overlay.edgeQuad.activeSelf != show) overlay.edgeQuad.SetActive(show);
                if (!show) continue;
                if (overlay.camera != null)
                {
                    float distance = Mathf.Max(0.01f, overlay.camera.nearClipPlane + 0.02f);
                    overlay.edgeQuad.transform.localPosition = new Vector3(0f, 0f, distance);
                    float halfAngle = overlay.camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
                    float height = 2f * distance * Mathf.Tan(halfAngle);
                    float width = height * overlay.camera.aspect;
                    overlay.edgeQuad.transform.localScale = new Vector3(width * 1.02f, height * 1.02f, 1f);
                }
                if (overlay.edgeMaterial != null) SetMaterialColor(overlay.edgeMaterial, col);
            }
        }

        /// <summary>
        /// Destroys every overlay quad and material, all built flash frames, the raw frame bytes
        /// and the vignette, and stops any flash. The shared unit quad mesh is left for
        /// OnDeinitializeMelon.
        /// </summary>
        private void DestroyAllTintOverlays()
        {
            for (int i = 0; i < tintOverlays.Count; i++)
            {
                if (tintOverlays[i].quad != null) UnityEngine.Object.Destroy(tintOverlays[i].quad);
                if (tintOverlays[i].material != null) UnityEngine.Object.Destroy(tintOverlays[i].material);
                if (tintOverlays[i].edgeQuad != null) UnityEngine.Object.Destroy(tintOverlays[i].edgeQuad);
                if (tintOverlays[i].edgeMaterial != null) UnityEngine.Object.Destroy(tintOverlays[i].edgeMaterial);
                if (tintOverlays[i].spineQuad != null) UnityEngine.Object.Destroy(tintOverlays[i].spineQuad);
                if (tintOverlays[i].spineMaterial != null) UnityEngine.Object.Destroy(tintOverlays[i].spineMaterial);
            }
            tintOverlays.Clear();
            spinePlaying = false;
            spineShown = false;
            for (int i = 0; i < spineFrames.Count; i++)
            {
                if (spineFrames[i] != null) UnityEngine.Object.Destroy(spineFrames[i]);
            }
            spineFrames.Clear();
            for (int i = 0; i < gifFrames.Count; i++)
            {
                if (gifFrames[i] != null) UnityEngine.Object.Destroy(gifFrames[i]);
            }
            gifFrames.Clear();
            gifRaw = null;
            if (vignetteTexture != null)
            {
                UnityEngine.Object.Destroy(vignetteTexture);
                vignetteTexture = null;
            }
        }

        /// <summary>
        /// Tears everything down in dependency order. Ghosts and caches go first, while the
        /// templates they derive from still exist. Then the saved fog and ambient values are
        /// written back, followed by the overlays, the music object and the templates.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            ClearSnapshots();
            ClearLookCaches();
            // Zeroing the fade keeps a later SetTintActive from resuming a half-finished tint.
            tintFade = 0f;
            if (fogSaved)
            {
                RenderSettings.fog = savedFog;
                RenderSettings.fogColor = savedFogColor;
                RenderSettings.fogDensity = savedFogDensity;
                RenderSettings.fogMode = savedFogMode;
                RenderSettings.ambientLight = savedAmbient;
                RenderSettings.ambientIntensity = savedAmbientIntensity;
                fogSaved = false;
            }
            DestroyAllTintOverlays();
            if (musicObject != null) UnityEngine.Object.Destroy(musicObject);
            if (ghostMaterialTemplate != null) UnityEngine.Object.Destroy(ghostMaterialTemplate);
            if (tintMaterialTemplate != null) UnityEngine.Object.Destroy(tintMaterialTemplate);
            // unitQuadMesh is static, so it is destroyed and nulled here, and a later
            // BuildUnitQuad creates a fresh one.
            if (unitQuadMesh != null) UnityEngine.Object.Destroy(unitQuadMesh);
            ghostMaterialTemplate = null;
            tintMaterialTemplate = null;
            unitQuadMesh = null;
        }

        /// <summary>
        /// True while the tint overlay is showing. HideSpineFlash reads it to decide whether the
        /// shared quad stays visible.
        /// </summary>
        private bool tintActive;
        private float tintFade;
        /// <summary>
        /// True while saved render settings are waiting to be written back. It guards against
        /// saving twice or restoring values that were never saved.
        /// </summary>
        private bool fogSaved;
        private bool savedFog;
        private Color savedFogColor;
        private float savedFogDensity;
        private FogMode savedFogMode;
        private Color savedAmbient;
        private float savedAmbientIntensity;
    }
}
