// The example host: a stand-in for the game and its mod loader, doing their part and no more. It
// loads the mod assemblies beside it and starts each MelonMod as the loader does, makes the
// game's side (the shaders, the player's rig with a camera and an avatar) and plays typed
// commands frame by frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace ExampleHost
{
    /// <summary>
    /// Runs the game side in three steps: Start loads the mods and the level, Execute plays one
    /// typed command at a time, and Stop shuts the mods down. The move, avatar and menu commands
    /// need Start to have run first, because they use the rig and mod page that Start sets.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// One frame at 60 frames a second; each frame that RunFrames plays advances Time by this
        /// step, so "frames 60" plays sixty steps, about one second.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Used when the command line names no mod. Start loads every file here but creates a mod
        /// only from an assembly that carries a MelonInfo attribute.
        /// </summary>
        public static readonly string[] DefaultMods = { "SandevistanAfterimage.dll", "AudioImportLib.dll" };

        /// <summary>
        /// Mods in load order; OnUpdate and OnDeinitializeMelon reach them in this same order.
        /// </summary>
        private readonly List<MelonMod> mods = new List<MelonMod>();
        // What the game made, which `scene` leaves out.
        private readonly HashSet<UnityEngine.Object> gameMade = new HashSet<UnityEngine.Object>();
        /// <summary>
        /// Overwritten by each mod that Start creates, so it holds the last one's name. PressMenu
        /// looks up only the top-level page with this name, so with several mods the menu command
        /// reaches just the last mod's page.
        /// </summary>
        private string modPageName;
        /// <summary>
        /// Set by LoadLevel and null until then; NewAvatar and the move command hang off it.
        /// </summary>
        private GameObject rig;
        /// <summary>
        /// Gives each new avatar a distinct name: Avatar1, then Avatar2 after one "avatar" command,
        /// and so on.
        /// </summary>
        private int avatarCount;

        /// <summary>
        /// The current avatar, which NewAvatar replaces and copies into Player.Avatar.
        /// </summary>
        public GameObject Avatar { get; private set; }

        public void Start(IEnumerable<string> modFiles)
        {
            // Page.Root gets a fresh page, and Player's rig and avatar go back to null, before any
            // mod is created, so each mod's initializer builds its menu under the new root and
            // sees no player yet.
            UnityEngine.Object.DestroyAll();
            Time.Reset();
            Input.ClearKeys();
            Page.Root = new Page("Root");
            Player.RigManager = null;
            Player.Avatar = null;

            foreach (string file in modFiles)
            {
                // The file is resolved against the executable's folder, while MelonEnvironment
                // takes UserData from the working directory.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file));
                // A library such as AudioImportLib has no mod class to start.
                MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue;
                Console.WriteLine("Loading " + info.Name + " v" + info.Version);
                modPageName = info.Name;
                // Needs a public parameterless constructor on the named type; Activator throws
                // otherwise.
                MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mods.Add(mod);
                // Each mod is initialized before the next file loads, and all of them before
                // LoadLevel, which runs on the following line.
                mod.OnInitializeMelon();
            }
            // Run through AsGame, so that everything the level creates goes into gameMade and
            // stays out of the scene listing.
            AsGame(LoadLevel);
        }

        /// <summary>
        /// Splits at the first space, so "menu Effect/Speed 0.5" gives the command "menu" and the
        /// rest "Effect/Speed 0.5". Blank lines and lines starting with # do nothing. The method
        /// returns false only for quit, which ends the read loop.
        /// </summary>
        public bool Execute(string line)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) return true;
            int space = text.IndexOf(' ');
            string command = space < 0 ? text : text.Substring(0, space);
            string rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            switch (command)
            {
                case "time":
                    Time.timeScale = Number(rest);
                    break;
                case "move":
                    string[] delta = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Takes an x and a z offset and leaves the height unchanged. With fewer than
                    // two numbers, indexing delta throws.
                    rig.transform.position += new Vector3(Number(delta[0]), 0f, Number(delta[1]));
                    break;
                case "frames":
                    // "frames" with no count plays one frame.
                    RunFrames(rest.Length == 0 ? 1 : int.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "key":
                    // Enum.Parse matches the key name case-sensitively here. The key stays down
                    // only until the end of the next frame played, because RunFrames clears the
                    // keys after each frame.
                    Input.SetKeyDown(Enum.Parse<KeyCode>(rest));
                    break;
                case "menu":
                    PressMenu(rest);
                    break;
                case "avatar":
                    // Made through AsGame, so the new avatar's objects also count as the game's.
                    AsGame(NewAvatar);
                    break;
                case "scene":
                    PrintScene();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
            return true;
        }

        public void Stop()
        {
            // Each mod is deinitialized in load order, and the list is then emptied, so a second
            // Stop does nothing.
            foreach (MelonMod mod in mods) mod.OnDeinitializeMelon();
            mods.Clear();
        }

        /// <summary>
        /// Within each frame, time advances first, then every mod updates, then the keys are
        /// cleared. A key set by "key" is therefore seen only in the first frame's updates. A count
        /// of zero or less plays no frame.
        /// </summary>
        private void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.Advance(FrameSeconds);
                foreach (MelonMod mod in mods) mod.OnUpdate();
                Input.ClearKeys();
            }
        }

        private void AsGame(Action make)
        {
            // Takes a snapshot of every object before make runs. Afterwards, any object absent
            // from the snapshot is the game's. An object that make creates and destroys again is
            // never recorded.
            HashSet<UnityEngine.Object> before = new HashSet<UnityEngine.Object>(UnityEngine.Object.FindAll<UnityEngine.Object>());
            make();
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindAll<UnityEngine.Object>())
            {
                if (!before.Contains(obj)) gameMade.Add(obj);
            }
        }

        // The level: its lighting, the render pipeline's shaders, and the player's rig with the
        // head camera and an avatar.
        private void LoadLevel()
        {
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.55f, 1f);
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.ambientLight = new Color(0.4f, 0.4f, 0.4f, 1f);
            RenderSettings.ambientIntensity = 1f;
            // The names after a shader's own name are its properties. Custom/Toon lists no
            // _Surface. These shaders must exist before NewAvatar, because it looks them up by
            // name through Shader.Find.
            new Shader("Universal Render Pipeline/Unlit", "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Surface",
                "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff");
            new Shader("Universal Render Pipeline/Lit", "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_SrcBlend",
                "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff", "_EmissionColor");
            new Shader("Custom/Toon", "_MainTex", "_Color", "_Cull");

            rig = new GameObject("RigManager");
            GameObject head = new GameObject("Head");
            head.transform.SetParent(rig.transform, false);
            // The head, and the camera on it, sit 1.7 above the rig's origin.
            head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            Camera camera = head.AddComponent<Camera>();
            camera.fieldOfView = 90f;
            camera.nearClipPlane = 0.01f;
            // Set before NewAvatar, which parents the avatar to this rig.
            Player.RigManager = rig.transform;
            NewAvatar();
        }

        // A body on a lit shader that can be made transparent, and a visor on a shader without
        // _Surface, which the mod can't switch to alpha blending.
        private void NewAvatar()
        {
            // The previous avatar is destroyed first, so only one hangs under the rig at a time.
            if (Avatar != null) UnityEngine.Object.Destroy(Avatar);
            avatarCount++;
            Avatar = new GameObject("Avatar" + avatarCount);
            Avatar.transform.SetParent(rig.transform, false);

            Material body = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            body.name = "BodyLit";
            body.SetTexture("_BaseMap", Checker("BodyTexture"));
            body.SetColor("_BaseColor", new Color(0.8f, 0.8f, 0.8f, 1f));
            body.SetColor("_EmissionColor", new Color(0.1f, 0f, 0f, 1f));
            body.SetFloat("_Cull", 2f);
            // The body sits 1 above the avatar's origin, and the visor sits at 1.6 and 0.1
            // forward.
            AddPart("Body", new Vector3(0f, 1f, 0f), body);

            Material visor = new Material(Shader.Find("Custom/Toon"));
            visor.name = "VisorToon";
            visor.SetTexture("_MainTex", Checker("VisorTexture"));
            visor.SetColor("_Color", new Color(0.2f, 0.3f, 0.9f, 1f));
            AddPart("Visor", new Vector3(0f, 1.6f, 0.1f), visor);
            // Published only after both parts exist.
            Player.Avatar = Avatar.transform;
        }

        /// <summary>
        /// Each part gets its own box mesh, named after the part, and a single material.
        /// </summary>
        private void AddPart(string name, Vector3 position, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(Avatar.transform, false);
            part.transform.localPosition = position;
            SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = Box(name + "Mesh");
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(new Material[] { material });
        }

        // A 4x4 texture of opaque black and half-transparent white texels.
        private static Texture2D Checker(string name)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.name = name;
            Il2CppStructArray<Color32> texels = texture.GetPixels32();
            for (int i = 0; i < texels.Length; i++)
            {
                // Even indices are opaque black and odd ones are white with alpha 100 of 255,
                // about 0.39. Because a row is 4 texels wide, i % 2 equals the column's parity:
                // index 9 (row 2, column 1) is white.
                texels[i] = i % 2 == 0 ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 100);
            }
            texture.SetPixels32(texels);
            return texture;
        }

        // A 20 cm box of 24 vertices, four a face, with outward normals.
        private static Mesh Box(string name)
        {
            Vector3[] axes = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Each axis gives two faces, one for each sign. The face uses u and v, the next two
            // axes in cyclic order. For axis 0 and sign +1 these are y and z, and the first corner
            // is (1, -1, -1) * 0.1 = (0.1, -0.1, -0.1).
            for (int axis = 0; axis < 3; axis++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 normal = axes[axis] * sign;
                    Vector3 u = axes[(axis + 1) % 3];
                    Vector3 v = axes[(axis + 2) % 3];
                    // Offsets the face's indices: 6 faces give 24 vertices and 36 triangle
                    // indices, and each face's two triangles are (0,1,2) and (0,2,3) from its
                    // start.
                    int start = vertices.Count;
                    vertices.Add((normal - u - v) * 0.1f);
                    vertices.Add((normal + u - v) * 0.1f);
                    vertices.Add((normal + u + v) * 0.1f);
                    vertices.Add((normal - u + v) * 0.1f);
                    for (int k = 0; k < 4; k++) normals.Add(normal);
                    triangles.AddRange(new int[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = triangles.ToArray();
            return mesh;
        }

        // The element is the one whose path under the mod's page is the longest start of the text;
        // what follows it is the value. A page lists its elements.
        private void PressMenu(string text)
        {
            // First throws when no top-level page has the mod's name, as when no mod was loaded.
            Page modPage = Page.Root.Elements.OfType<Page>().First(page => page.ElementName == modPageName);
            Element element = null;
            string path = null;
            FindElement(modPage, "", text, ref element, ref path);
            if (element == null)
            {
                Console.WriteLine("No menu element: " + text);
                return;
            }
            // For the text "Effect/Speed 0.5" with the path "Effect/Speed", the value is "0.5".
            string value = text.Substring(path.Length).Trim();
            switch (element)
            {
                // A page ignores any value and prints its children. An element of any type not
                // matched below does nothing.
                case Page page:
                    foreach (Element child in page.Elements) Console.WriteLine("  " + child.ElementName);
                    break;
                case ValueElement<bool> toggle:
                    // With no value the toggle flips; otherwise bool.Parse takes "true" or "false"
                    // in any case.
                    toggle.SetValue(value.Length == 0 ? !toggle.Value : bool.Parse(value));
                    break;
                case ValueElement<float> slider:
                    slider.SetValue(Number(value));
                    break;
                case ValueElement<Enum> choice:
                    // The value is parsed against the current value's own enum type, ignoring
                    // case.
                    choice.SetValue((Enum)Enum.Parse(choice.Value.GetType(), value, true));
                    break;
                case FunctionElement function:
                    function.Press();
                    break;
            }
        }

        /// <summary>
        /// Searches depth-first through every page below this one, joining names with "/". A path
        /// matches only when it equals the text or is followed by a space. If elements "Max" and
        /// "Max Count" both match "Max Count 3", the longer path wins and the value is "3". On
        /// equal lengths the first found is kept, because the comparison is strict.
        /// </summary>
        private static void FindElement(Page page, string prefix, string text, ref Element best, ref string bestPath)
        {
            foreach (Element element in page.Elements)
            {
                string path = prefix + element.ElementName;
                if ((text == path || text.StartsWith(path + " ")) && (bestPath == null || path.Length > bestPath.Length))
                {
                    best = element;
                    bestPath = path;
                }
                if (element is Page child) FindElement(child, path + "/", text, ref best, ref bestPath);
            }
        }

        // What the mods made that is alive, alike ones counted together, and the music source.
        private void PrintScene()
        {
            Dictionary<string, int> lines = new Dictionary<string, int>();
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindAll<UnityEngine.Object>())
            {
                // Components are skipped, since their GameObject is already listed.
                if (gameMade.Contains(obj) || obj is Component) continue;
                string description = Describe(obj);
                int count;
                lines.TryGetValue(description, out count);
                lines[description] = count + 1;
            }
            // The total adds up the counts, not the distinct lines.
            Console.WriteLine("Scene: " + lines.Values.Sum() + " objects made by the mods");
            foreach (KeyValuePair<string, int> pair in lines)
            {
                Console.WriteLine("  " + pair.Key + (pair.Value > 1 ? "  x" + pair.Value : ""));
            }
            // Every AudioSource is listed here, including any the game made.
            foreach (AudioSource source in UnityEngine.Object.FindAll<AudioSource>())
            {
                Console.WriteLine("  AudioSource on " + source.name + ": clip=" + (source.clip == null ? "none" : source.clip.name) +
                                  " playing=" + source.isPlaying + " volume=" + source.volume.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }

        private static string Describe(UnityEngine.Object obj)
        {
            switch (obj)
            {
                case GameObject gameObject:
                    // activeSelf reflects only the object's own flag, not its parents'.
                    return "GameObject " + gameObject.name + (gameObject.activeSelf ? " (active)" : " (hidden)");
                case Material material:
                    string text = "Material " + material.name + " [" + material.shader.name + "]";
                    // Only colours that the material's shader has are printed, each to two
                    // decimals.
                    foreach (string property in new[] { "_BaseColor", "_Color", "_EmissionColor" })
                    {
                        if (!material.HasProperty(property)) continue;
                        Color c = material.GetColor(property);
                        text += string.Format(CultureInfo.InvariantCulture, " {0}=({1:0.00}, {2:0.00}, {3:0.00}, {4:0.00})", property, c.r, c.g, c.b, c.a);
                    }
                    foreach (string property in new[] { "_BaseMap", "_MainTex" })
                    {
                        Texture texture = material.GetTexture(property);
                        if (texture != null) text += " " + property + "=" + texture.name;
                    }
                    return text;
                case Texture texture:
                    // Numbered frames count together.
                    return texture.GetType().Name + " " + texture.name.TrimEnd("0123456789".ToCharArray()) + " " + texture.width + "x" + texture.height;
                default:
                    return obj.GetType().Name + " " + obj.name;
            }
        }

        private static float Number(string text)
        {
            // Invariant culture, so "0.5" is read and "0,5" is not. Bad text throws
            // FormatException, which Execute doesn't catch.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
