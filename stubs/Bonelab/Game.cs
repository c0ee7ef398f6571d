// Stand-in for BONELAB itself: what the game and the player do around the mod (start and quit, levels,
// the frame, the player's body and controllers, BoneMenu clicks, spawning, level objects). Shared by the
// example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppRootMotion.Dynamics;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace Bonelab
{
    public static class Game
    {
        public const float FrameTime = 1f / 60f;
        private static float _fixedLeft;

        public static bool LevelLoaded { get; private set; }

        // BONELAB starts with the mod in its Mods folder: the pallet when it is installed, then MelonLoader.
        public static void Start(bool fusion = false, bool pallet = false)
        {
            if (pallet) NukeStrikePallet.Install();
            Loader.Load(fusion, "NukeStrike");
        }

        // BONELAB quits: the level goes and everything is forgotten until the next start.
        public static void Quit()
        {
            if (LevelLoaded) UnloadLevel();
            Loader.Unload();
            Hooking.Forget();
            Page.Root = new Page("BoneMenu", Color.white);
            Notifier.Sent.Clear();
            MelonLogger.Lines.Clear();
            AssetWarehouse.Instance.Crates.Clear();
            Shader.Missing.Clear();
            Scene.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            _fixedLeft = 0f;
        }

        // A level: a flat ground box with its top at y=0 and the player rig standing at the origin.
        public static void LoadLevel()
        {
            if (LevelLoaded) UnloadLevel();
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);

            var rig = new GameObject("[RigManager (Blank)]");
            var rm = rig.AddComponent<RigManager>();
            rm.health = rig.AddComponent<Player_Health>();
            var phys = Child(rig.transform, "PhysicsRig", Vector3.zero);
            rm.physicsRig = phys.gameObject.AddComponent<PhysicsRig>();
            var pelvis = Child(phys, "Pelvis", new Vector3(0f, 1f, 0f)).gameObject;
            pelvis.AddComponent<Rigidbody>().useGravity = false;     // no collision response to stand on the ground
            pelvis.AddComponent<BoxCollider>().size = new Vector3(0.35f, 0.3f, 0.25f);
            var head = Child(rig.transform, "Head", new Vector3(0f, 1.6f, 0f));
            Player.Set(rm, head, MakeHand(rig.transform, "Hand (left)"), MakeHand(rig.transform, "Hand (right)"));
            PlaceHands();

            LevelLoaded = true;
            Hooking.LevelLoaded(new LevelInfo { title = "Stand-in level" });
        }

        public static void UnloadLevel()
        {
            Hooking.LevelUnloaded();
            Scene.Clear();
            Player.Set(null, null, null, null);
            LevelLoaded = false;
        }

        internal static Transform Child(Transform parent, string name, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        private static Hand MakeHand(Transform rig, string name)
        {
            var go = Child(rig, name, Vector3.zero).gameObject;
            go.AddComponent<BaseController>();
            return go.AddComponent<Hand>();
        }

        // hands beside the head, a little below and ahead, pointing where the body faces
        private static void PlaceHands()
        {
            Player.LeftHand.transform.localPosition = new Vector3(-0.25f, 1.2f, 0.3f);
            Player.RightHand.transform.localPosition = new Vector3(0.25f, 1.2f, 0.3f);
            Player.LeftHand.transform.localRotation = Player.RightHand.transform.localRotation = Quaternion.identity;
        }

        // One frame: Update, the fixed steps that fit (each with its physics step), LateUpdate, then destruction.
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            foreach (var m in Loader.Mods) Run(m, m.OnUpdate);
            for (_fixedLeft += FrameTime; _fixedLeft >= Time.fixedDeltaTime; _fixedLeft -= Time.fixedDeltaTime)
            {
                foreach (var m in Loader.Mods) Run(m, m.OnFixedUpdate);
                Physics.Step(Time.fixedDeltaTime);
            }
            foreach (var m in Loader.Mods) Run(m, m.OnLateUpdate);
            Scene.EndOfFrame();
        }

        // MelonLoader logs what a mod throws and goes on
        private static void Run(MelonMod m, Action a)
        {
            try { a(); }
            catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
        }

        public static void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }

        // ---- the player ----

        // Head at that spot (feet 1.6 m below), the body turned to yaw, the head pitched up by pitch (degrees).
        public static void At(Vector3 head, float yaw = 0f, float pitch = 0f)
        {
            var rig = Player.RigManager.transform;
            rig.rotation = Quaternion.Euler(0f, yaw, 0f);
            rig.position = head - new Vector3(0f, 1.6f, 0f);
            Player.Head.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            PlaceHands();
        }

        // Turns the right hand, which the controller trigger aims with.
        public static void Point(float yaw, float pitch) { Player.RightHand.transform.rotation = Quaternion.Euler(-pitch, yaw, 0f); }

        public static void PutHand(bool left, Vector3 at) { (left ? Player.LeftHand : Player.RightHand).transform.position = at; }

        public static BaseController Controller(bool left) => left ? Player.LeftController : Player.RightController;

        // Clicks a BoneMenu element, or sets its value: the line's longest start that names an element is the
        // label, the rest the value. False when no element is named.
        public static bool Menu(string line)
        {
            var e = Page.Root.AllElements()
                        .Where(x => line == x.ElementName || line.StartsWith(x.ElementName + " "))
                        .OrderByDescending(x => x.ElementName.Length).FirstOrDefault();
            if (e == null) return false;
            string value = line.Substring(e.ElementName.Length).Trim();
            e.Use(value.Length > 0 ? value : null);
            return true;
        }

        // ---- the world ----

        // The game spawns a crate (a barcode, or the last part of one) as the spawn gun does.
        public static GameObject Spawn(string nameOrBarcode, Vector3 at) =>
            AssetWarehouse.Instance.Spawn(AssetWarehouse.Instance.Resolve(nameOrBarcode), at, Quaternion.identity);

        // A static box, or with a mass a loose prop (resting without gravity: nothing here holds it on the ground).
        public static GameObject Box(Vector3 at, Vector3 size, float? mass = null)
        {
            var go = new GameObject("Box");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            if (mass.HasValue)
            {
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = mass.Value;
                rb.useGravity = false;
            }
            return go;
        }

        // An NPC: its brain on the root, a body of 1.8 m standing on the spot.
        public static GameObject Npc(Vector3 at)
        {
            var go = new GameObject("NPC");
            go.transform.position = at;
            var brain = go.AddComponent<AIBrain>();
            brain.puppetMaster = go.AddComponent<PuppetMaster>();
            var body = Child(go.transform, "Body", new Vector3(0f, 0.9f, 0f)).gameObject;
            body.AddComponent<Rigidbody>().useGravity = false;
            body.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
            return go;
        }

        // A plain level object, such as a Timeline marker.
        public static GameObject LevelObject(string name, Vector3 at, bool active = true)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            if (!active) go.SetActive(false);
            return go;
        }

        // Switches a level object on, as a Timeline activation clip does. False when there is none of that name.
        public static bool Activate(string name)
        {
            var go = Scene.Objects.FirstOrDefault(g => g.name == name);
            if (go == null) return false;
            go.SetActive(true);
            return true;
        }

        // The level's objects: position, active, and what their components hold.
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var go in Scene.Objects.Where(g => !g.transform.parent)) Describe(go, 0, sb);
            return sb.ToString();
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            var parts = new List<string> { go.transform.position.ToString() };
            if (!go.activeInHierarchy) parts.Add("inactive");
            foreach (var c in go.components)
            {
                switch (c)
                {
                    case Rigidbody rb: parts.Add($"velocity {rb.velocity}{(rb.isKinematic ? " kinematic" : "")}"); break;
                    case Health h: parts.Add($"health {h.curr_Health:0}/{h.max_Health:0}"); break;
                    case AIBrain b: parts.Add($"health {b.health:0}{(b.isDead ? " dead" : "")}"); break;
                    case ParticleSystem ps: parts.Add($"particles {ps.particleCount}"); break;
                    case Light l: parts.Add($"light {l.intensity:0.#} range {l.range:0}"); break;
                    case AudioSource a: parts.Add($"sound {(a.clip ? a.clip.name : "none")} {(a.isPlaying ? "playing" : float.IsNaN(a.startsAt) ? "not played" : Time.time < a.startsAt ? "waiting" : "done")}"); break;
                    case Poolee p when p.SpawnableCrate != null: parts.Add($"crate {p.SpawnableCrate.Barcode.ID}"); break;
                }
            }
            sb.Append(new string(' ', depth * 2)).Append(go.name).Append("  ").AppendLine(string.Join("; ", parts));
            foreach (var child in go.transform.children) Describe(child.gameObject, depth + 1, sb);
        }
    }
}
