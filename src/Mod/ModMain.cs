/*
 * Lets the player call nuclear strikes from a controller button or the BoneMenu page. A static
 * list of Strike objects is fed by four entry points: a local call, a map nuke, a bomber blast and
 * a strike arriving over the network. Each entry point builds a StrikeInfo from the preferences
 * and adds a Strike to the list. OnUpdate advances every strike each frame and drops those that
 * finish or throw. Unloading a level clears everything, and loading one resets the effect caches.
 * PlayerWave and OtherPlayers grow spheres that damage other lobby players through Net.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(NukeStrike.NukeStrikeMod), "NukeStrike", "1.3.5", "zenratro")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace NukeStrike
{
    /// <summary>
    /// Holds the mod's static state (preferences, the strike list) so the static helpers below can
    /// be called from other classes without an instance.
    /// </summary>
    public class NukeStrikeMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; static methods reach the logger through Instance?. so logging
        /// is skipped while it is null.
        /// </summary>
        internal static NukeStrikeMod Instance;
        /// <summary>
        /// These entries stay null until OnInitializeMelon creates them. Smoothing, AirburstHeight,
        /// OnUpdate and OtherPlayers.Enabled check for null, but BuildMenu, CallStrike and the
        /// Start methods read .Value directly and rely on initialization having run.
        /// </summary>
        internal static MelonPreferences_Entry<bool> PrefEnabled;
        internal static MelonPreferences_Entry<int> PrefButton;
        internal static MelonPreferences_Entry<int> PrefYield;
        internal static MelonPreferences_Entry<bool> PrefHurtPlayer;
        internal static MelonPreferences_Entry<bool> PrefHurtOthers;
        internal static MelonPreferences_Entry<bool> PrefKillNpcs;
        internal static MelonPreferences_Entry<bool> PrefPushObjects;
        internal static MelonPreferences_Entry<bool> PrefPushMe;
        internal static MelonPreferences_Entry<bool> PrefPushOthers;
        internal static MelonPreferences_Entry<float> PrefVolume;
        internal static MelonPreferences_Entry<int> PrefMaxStrikes;
        internal static MelonPreferences_Entry<int> PrefSound;
        internal static MelonPreferences_Entry<bool> PrefDebugLog;
        internal static MelonPreferences_Entry<float> PrefAirburst;
        internal static MelonPreferences_Entry<int> PrefSmoothing;

        // flight smoothing mode from the preferences (auto when the preferences aren't loaded yet)
        internal static FlightSmoothing Smoothing {
            // Clamping keeps stray stored values inside the enum: a saved 7 becomes 3 (Kinematic),
            // and a saved -2 becomes 0 (Auto).
            get { return PrefSmoothing == null ? FlightSmoothing.Auto : (FlightSmoothing)Mathf.Clamp(PrefSmoothing.Value, 0, 3); }
        }

        // how far above the ground the bomber's nukes detonate; 0 keeps them ground-level (the default)
        internal static float AirburstHeight {
            // Negative stored heights are treated as 0, so a saved -20 gives ground-level
            // detonation.
            get { return PrefAirburst == null ? 0f : Mathf.Max(0f, PrefAirburst.Value); }
        }

        internal static int ActiveStrikes {
            get { return Strikes.Count; }
        }

        /// <summary>
        /// Seconds left before the controller trigger may fire again; set to 1 on each trigger and
        /// counted down by frame time in OnUpdate.
        /// </summary>
        private float _cooldown;
        /// <summary>
        /// Hard cap used by map and remote strikes; local calls use PrefMaxStrikes instead, and
        /// StartBomberBlast checks no cap at all.
        /// </summary>
        private const int MaxTotalStrikes = 8;
        /// <summary>
        /// Shared by every entry point; entries leave only through the removal loop in OnUpdate or
        /// through ClearAll.
        /// </summary>
        private static readonly List<Strike> Strikes = new List<Strike>();

        /// <summary>
        /// Preferences are created before BuildMenu because the menu reads their current Values as
        /// the initial state of each control.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;

            MelonPreferences_Category cat = MelonPreferences.CreateCategory("NukeStrike");
            PrefEnabled     = cat.CreateEntry("ControllerTriggerEnabled", true,  "Controller button calls the bomber");
            PrefButton      = cat.CreateEntry("Button",               0,     "0=Both thumbsticks, 1=Left stick, 2=Right stick, 3=Left top (Y), 4=Right top (B), 5=Left bottom (X)");
            PrefYield       = cat.CreateEntry("Yield",                1,     "0=Small, 1=Medium, 2=Large, 3=Huge");
            PrefHurtPlayer  = cat.CreateEntry("HurtPlayer",           true,  "Blast can damage/kill you if you're too close");
            PrefHurtOthers  = cat.CreateEntry("HurtOtherPlayers",     false, "Fusion: nukes YOU call (strikes, bomber drops, SkyGuard warheads) damage other players, even ones without NukeStrike (the lobby's friendly fire setting decides)");
            PrefKillNpcs    = cat.CreateEntry("KillNPCs",             true,  "Blast kills NPCs inside the damage radius");
            PrefPushObjects = cat.CreateEntry("PushObjects",          true,  "Shockwave throws physics objects and NPCs");
            PrefPushMe      = cat.CreateEntry("PushMe",               true,  "Shockwave throws your own player (off = never, whoever called the nuke)");
            PrefPushOthers  = cat.CreateEntry("PushOtherPlayers",     true,  "Fusion: nukes YOU call throw other players (only players who have NukeStrike: Fusion can't push players without it)");
            PrefVolume      = cat.CreateEntry("Volume",               1.0f,  "Sound volume 0-1");
            PrefMaxStrikes  = cat.CreateEntry("MaxSimultaneousStrikes", 3,   "Limit for performance");
            PrefSound       = cat.CreateEntry("SoundStyle",           0,     "0=Sonic Boom, 1=Cinematic, 2=Deep Rumble, 3=Sharp Blast, 4=Distant Thunder, 5=Earthquake");
            PrefDebugLog    = cat.CreateEntry("DebugLogging",         false, "Log [debug] object counts after every strike and level load (scans the whole level: can stutter briefly)");
            PrefSmoothing   = cat.CreateEntry("FlightSmoothingMode",  0,     "0 = Auto (match your body), 1 = Interpolate, 2 = Off, 3 = Kinematic");
            PrefAirburst    = cat.CreateEntry("AirburstHeight",       0f,    "Bomber nukes: explode this many metres above the ground (0 = when they hit the ground)");

            // bake the smoke/flame textures now so the first strike doesn't stall
            TextureGen.Prewarm();

            // Unloading wipes all strikes and subsystem state; the loaded-level argument is
            // discarded and only the cache reset runs.
            Hooking.OnLevelUnloaded += ClearAll;
            Hooking.OnLevelLoaded += _ =>
            {
                OnLevelLoaded();
            };
            BuildMenu();
            LoggerInstance.Msg("NukeStrike loaded. Default trigger: click BOTH thumbsticks at once while pointing your right hand.");
        }

        public override void OnLateInitializeMelon()
        {
            // runs after every mod's OnInitializeMelon (including Fusion): patch it if it's installed
            Net.Init(HarmonyInstance);

            // lets Timeline clips call strikes
            TimelineSupport.Init(HarmonyInstance);
        }

        /// <summary>
        /// A failed sound warm-up is only logged, so the rest of level loading and the debug report
        /// still run.
        /// </summary>
        private void OnLevelLoaded()
        {
            // scene-bound effect objects die with the level: forget the dead references
            ParticleFx.Reset();
            Visuals.Reset();

            // warm the audio pipeline while the level is still loading, so the first explosion plays right
            try { Synth.Warm(); } catch (Exception e) { LoggerInstance.Warning("Sound warm-up failed: " + e.Message); }
            Diag.Report("level loaded", Strikes.Count);
        }

        /// <summary>
        /// Every control writes its preference and saves at once, so a change survives a restart
        /// without a separate save step.
        /// </summary>
        private static void BuildMenu()
        {
            Page root = Page.Root.CreatePage("Nuke Strike", new Color(1f, 0.35f, 0.1f), 0, true);
            root.CreateFunction("Call nuke (where you look)", Color.red, () => CallStrike(true));
            root.CreateBool("Controller button on", Color.white, PrefEnabled.Value, v => { PrefEnabled.Value = v; Save(); });
            // Convert.ToInt32 turns the chosen enum back into its underlying number, which is the
            // form the preference stores.
            root.CreateEnum("Button", Color.yellow, (TriggerButton)PrefButton.Value,
                v => { PrefButton.Value = Convert.ToInt32(v); Save(); });
            root.CreateEnum("Yield", new Color(1f, 0.6f, 0.2f), (Yield)PrefYield.Value,
                v => { PrefYield.Value = Convert.ToInt32(v); Save(); });
            root.CreateBool("Can hurt you", Color.white, PrefHurtPlayer.Value, v => { PrefHurtPlayer.Value = v; Save(); });
            root.CreateBool("Hurt other players", new Color(1f, 0.4f, 0.4f), PrefHurtOthers.Value, v => { PrefHurtOthers.Value = v; Save(); });
            root.CreateBool("Kills NPCs", Color.white, PrefKillNpcs.Value, v => { PrefKillNpcs.Value = v; Save(); });
            root.CreateBool("Shockwave pushes ME", Color.white, PrefPushMe.Value, v => { PrefPushMe.Value = v; Save(); });
            root.CreateBool("Shockwave pushes OTHER players", new Color(1f, 0.4f, 0.4f), PrefPushOthers.Value, v => { PrefPushOthers.Value = v; Save(); });
            root.CreateBool("Shockwave pushes objects/NPCs", Color.white, PrefPushObjects.Value, v => { PrefPushObjects.Value = v; Save(); });
            root.CreateEnum("Explosion sound", new Color(0.6f, 0.8f, 1f), (SoundStyle)PrefSound.Value, v =>
            {
                PrefSound.Value = Convert.ToInt32(v); Save();
                try { _ = Synth.Boom; } catch { }     // switching styles doesn't need the level restarted
            });
            root.CreateFunction("Preview sound", new Color(0.6f, 0.8f, 1f), PreviewSound);
            root.CreateFloat("Volume", Color.cyan, PrefVolume.Value, 0.1f, 0f, 1f, v => { PrefVolume.Value = v; Save(); });
            root.CreateFunction("Clear smoke / cancel", Color.gray, ClearFromMenu);
            root.CreateFunction("Spawn Bomber", new Color(1f, 0.8f, 0.2f), SpawnBomber);
            root.CreateFunction("Spawn Spirit Bomber", new Color(0.7f, 0.75f, 0.8f), SpawnSpirit);
            root.CreateFunction("Get out of bomber", Color.gray, () => Bomber.ForceExit());
            // The initial value comes from the clamped Smoothing getter rather than the raw
            // preference, so an out-of-range saved value shows as a valid mode.
            root.CreateEnum("Flight smoothing", Color.cyan, Smoothing,
                v => { PrefSmoothing.Value = Convert.ToInt32(v); Save(); });
            // Step 50 over 0–500 m; the initial value uses AirburstHeight, so a negative saved
            // height shows as 0.
            root.CreateFloat("Airburst height (m)", new Color(1f, 0.8f, 0.2f), AirburstHeight,
                50f, 0f, 500f, v => { PrefAirburst.Value = v; Save(); });
        }

        /// <summary>
        /// Plays the currently selected boom at the head, or at the world origin when no head
        /// exists; errors are logged, not thrown into the menu.
        /// </summary>
        private static void PreviewSound()
        {
            try
            {
                Vector3 at = Player.Head != null ? Player.Head.position : Vector3.zero;
                Synth.PlayBig(Synth.Boom, at, 0.8f, 0f, 0f);
            }
            catch (Exception e) { Instance?.LoggerInstance.Warning("Preview failed: " + e.Message); }
        }

        /// <summary>
        /// Write failures are swallowed so a menu callback never throws because the preferences
        /// file could not be saved.
        /// </summary>
        private static void Save() { try { MelonPreferences.Save(); } catch { } }

        /// <summary>
        /// Order per frame: tick the cooldown, check the trigger, update the subsystems, then
        /// advance and prune strikes.
        /// </summary>
        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            if (_cooldown > 0f) _cooldown -= dt;

            // The null check covers frames before initialization. The one-second cooldown means a
            // trigger at 60 fps blocks the next one for about 60 frames.
            if (PrefEnabled != null && PrefEnabled.Value && _cooldown <= 0f && TriggerPressedThisFrame())
            {
                _cooldown = 1f;
                CallStrike(false);
            }

            MapNukes.Update();
            Bomber.Update();
            TimelineSupport.Update();
            OtherPlayers.Update(dt);

            // Walking backwards lets RemoveAt drop the current strike without skipping the next
            // one.
            for (int i = Strikes.Count - 1; i >= 0; i--)
            {
                bool alive;
                // A strike that throws is destroyed as far as possible and treated as finished, so
                // one failing strike does not stop the others from updating.
                try { alive = Strikes[i].Update(dt); }
                catch (Exception e)
                {
                    LoggerInstance.Warning("Strike update failed, removing it: " + e.Message);
                    try { Strikes[i].Destroy(); } catch { }
                    alive = false;
                }
                if (!alive)
                {
                    Strikes.RemoveAt(i);
                    Diag.Report("strike finished", Strikes.Count);
                }
            }
        }

        public override void OnFixedUpdate() { Bomber.FixedUpdate(); }
        public override void OnLateUpdate() { Bomber.LateUpdate(); TimelineSupport.LateUpdate(); }

        /// <summary>
        /// Reports false while no controllers exist or the bomber is flying; an unknown button
        /// number or any input exception also gives false.
        /// </summary>
        private static bool TriggerPressedThisFrame()
        {
            if (!Player.ControllersExist || Bomber.Flying) return false;
            BaseController l = Player.LeftController, r = Player.RightController;
            try
            {
                switch ((TriggerButton)PrefButton.Value)
                {
                    case TriggerButton.BothThumbsticks:
                        // Both sticks must be held and at least one must have gone down this
                        // frame, so it fires on the frame the second stick is clicked, whichever
                        // hand is first.
                        return l.GetThumbStick() && r.GetThumbStick() && (l.GetThumbStickDown() || r.GetThumbStickDown());
                    case TriggerButton.LeftThumbstick:   return l.GetThumbStickDown();
                    case TriggerButton.RightThumbstick:  return r.GetThumbStickDown();
                    case TriggerButton.LeftTopButton:    return l.GetBButtonDown();   // Y on the left controller
                    case TriggerButton.RightTopButton:   return r.GetBButtonDown();   // B on the right controller
                    case TriggerButton.LeftBottomButton: return l.GetAButtonDown();   // X on the left controller
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Medium and any out-of-range yield number fall through to 18 m.
        /// </summary>
        internal static float BlastRadius()
        {
            switch ((Yield)PrefYield.Value)
            {
                case Yield.Small: return 8f;
                case Yield.Large: return 35f;
                case Yield.Huge: return 70f;
                default: return 18f;
            }
        }

        /// <summary>
        /// useHead is true from the menu function and false from the controller trigger; any
        /// exception is logged rather than thrown to the caller.
        /// </summary>
        internal static void CallStrike(bool useHead)
        {
            try
            {
                if (Player.Head == null) return;

                // Max(1, …) keeps at least one strike allowed even if the preference is 0 or
                // negative.
                if (Strikes.Count >= Mathf.Max(1, PrefMaxStrikes.Value))
                {
                    Notify("Too many strikes in progress!", NotificationType.Warning);
                    return;
                }

                // Raycast from where you're POINTING (right hand by default, the head when the head shortcut was used)
                Transform src = (useHead || Player.RightController == null) ? Player.Head : Player.RightController.transform;

                Vector3 target;
                // The ray starts 0.4 m ahead of the source along its forward axis, so colliders
                // closer than that are not hit; it reaches up to 2500 m.
                if (Physics.Raycast(src.position + src.forward * 0.4f, src.forward, out RaycastHit hit, 2500f,
                                    AimMask(), QueryTriggerInteraction.Ignore))
                {
                    target = hit.point;
                }
                else
                {
                    // looked at the sky: aim at the ground out in front of you
                    Vector3 horiz = Vector3.ProjectOnPlane(src.forward, Vector3.up);
                    // When the aim is near vertical (horizontal part shorter than 0.1), the head's
                    // forward is used for the ground fallback instead.
                    if (horiz.sqrMagnitude < 0.01f) horiz = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up);
                    horiz.Normalize();
                    // The fallback point is 80 m ahead of the head; a ray from 300 m above it,
                    // 1000 m long, looks for the ground there.
                    Vector3 ahead = Player.Head.position + horiz * 80f;
                    if (Physics.Raycast(ahead + Vector3.up * 300f, Vector3.down, out RaycastHit hit2, 1000f,
                                        AimMask(), QueryTriggerInteraction.Ignore))
                    {
                        target = hit2.point;
                    }
                    else
                    {
                        // With no ground found, the target sits 80 m out at 1.6 m below head
                        // height.
                        target = new Vector3(ahead.x, Player.Head.position.y - 1.6f, ahead.z);
                    }
                }

                Vector3 from = Player.Head.position;
                // dir is the horizontal approach direction from the head to the target, later
                // stored as the strike's Dir.
                Vector3 dir = Vector3.ProjectOnPlane(target - from, Vector3.up);
                // A target within 2 m horizontally (squared length under 4, e.g. 1.5 m gives 2.25)
                // uses the head's facing instead; if that is also vertical, world forward is used.
                if (dir.sqrMagnitude < 4f)
                {
                    dir = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up); // aimed nearly straight down
                }
                if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
                dir.Normalize();

                // Seed mixes the tick count with scaled target coordinates, e.g. x = 1.234
                // contributes 1234, so simultaneous strikes at different spots differ.
                var info = new StrikeInfo
                {
                    Target = target,
                    Dir = dir,
                    Radius = BlastRadius(),
                    Sound = PrefSound.Value,
                    Seed = Environment.TickCount ^ (int)(target.x * 1000f) ^ (int)(target.z * 7919f),
                    Push = PrefPushObjects.Value,
                    Kill = PrefKillNpcs.Value,
                    HurtOthers = PrefHurtOthers.Value,
                    PushPlayers = PrefPushOthers.Value
                };

                // crate visuals only when the pallet is installed and the spawn succeeded
                info.CrateVisuals = Crates.Installed(info) && Crates.Spawn(info);

                // spawn it locally and broadcast it to the lobby
                Strikes.Add(new Strike(info, src.position));
                // The strike is added locally before broadcasting, so the caller's own strike
                // exists even if the broadcast fails after that point.
                Net.Broadcast(info);

                // The reported distance is the full 3D distance from the head at call time, not
                // the horizontal one.
                float dFromStart = Vector3.Distance(from, target);
                Notify($"Bomber inbound! Target {dFromStart:0} m away. Impact in ~{Strike.TimeToImpact:0} s", NotificationType.Warning);
                Haptics.Pulse(Player.RightController, 0.15f, 0.6f);
                Diag.Report("strike called", Strikes.Count);
            }
            catch (Exception e) { Instance?.LoggerInstance.Error("Could not call strike: " + e); }
        }

        // a nuke started by the map itself
        internal static void StartMapStrike(Vector3 pos, float radius)
        {
            // Map nukes are limited by MaxTotalStrikes (8), not by the player's
            // MaxSimultaneousStrikes preference.
            if (Strikes.Count >= MaxTotalStrikes)
            {
                Instance?.LoggerInstance.Warning("Too many strikes at once; skipped a map nuke");
                return;
            }
            // Map nukes always request crate visuals and use a fixed forward approach direction.
            var info = new StrikeInfo
            {
                Target = pos,
                Dir = Vector3.forward,
                Radius = radius,
                Sound = PrefSound.Value,
                Seed = Environment.TickCount ^ (int)(pos.x * 1000f) ^ (int)(pos.z * 7919f),
                Push = PrefPushObjects.Value,
                Kill = PrefKillNpcs.Value,
                CrateVisuals = true
            };
            // in multiplayer only the host applies the blast to props and NPCs
            bool localFx = !Net.InLobby || Net.IsHost;
            // No source position is passed, and localFx decides whether this client applies the
            // blast to props and NPCs.
            Strikes.Add(new Strike(info, null, localFx));
            // The distance part is left empty when there is no head, so the message still reads
            // correctly.
            string dist = Player.Head != null ? $" {Vector3.Distance(Player.Head.position, pos):0} m away" : "";
            Notify($"Nuke incoming!{dist} Impact in ~{Strike.TimeToImpact:0} s", NotificationType.Warning);
            Instance?.LoggerInstance.Msg($"[NukeStrike] Map nuke at {pos} (R={radius} m, props/NPCs: {(localFx ? "here" : "host")})");
            Diag.Report("map nuke", Strikes.Count);
        }

        // the bomber's own blast: detonates immediately
        internal static void StartBomberBlast(Vector3 pos, Vector3 dir, float radius, bool withCrate)
        {
            // Runs without any strike-count check; a near-zero direction falls back to world
            // forward.
            var info = new StrikeInfo
            {
                Target = pos,
                Dir = dir.sqrMagnitude > 0.01f ? dir : Vector3.forward,
                Radius = radius,
                Sound = PrefSound.Value,
                Seed = Environment.TickCount ^ (int)(pos.x * 1000f) ^ (int)(pos.z * 7919f),
                Push = PrefPushObjects.Value,
                Kill = PrefKillNpcs.Value,
                CrateVisuals = withCrate,
                Instant = true,
                HurtOthers = PrefHurtOthers.Value,
                PushPlayers = PrefPushOthers.Value
            };
            // Local effects are always on for the bomber's own blast, and the strike is broadcast
            // like a called one.
            Strikes.Add(new Strike(info, null, true));
            Net.Broadcast(info);
            Diag.Report("bomber nuke", Strikes.Count);
        }

        // ---------- spawning our own plane crates (barcodes from the bundle) ----------
        private static void SpawnBomber()
        {
            // Both spawn buttons differ only in barcode and notification text; SpawnPlane does the
            // work.
            SpawnPlane("zenratro.NukeStrike.Spawnable.NukeBomber", "Nuke Bomber spawned in front of you (52 m wide: needs space). Grab the yellow ladder by its nose.");
        }
        private static void SpawnSpirit()
        {
            SpawnPlane("zenratro.NukeStrike.Spawnable.SpiritBomber", "Spirit Bomber spawned in front of you (52 m wide: needs space). Grab the yellow ladder by its nose. NUKE button: on the console beside your seat.");
        }
        /// <summary>
        /// Checks the crate first so a missing pallet only produces a notification, before any
        /// position math.
        /// </summary>
        private static void SpawnPlane(string barcode, string note)
        {
            if (!Crates.Has(barcode))
            {
                Notify("Needs the NukeStrike pallet 1.3.5 or newer from mod.io", NotificationType.Warning);
                return;
            }
            try
            {
                if (Player.Head == null) return;

                // 35 m out, on the floor, facing you
                Vector3 fwd = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up);
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                Vector3 pos = Player.Head.position + fwd * 35f;
                // A ray from 30 m above that point, 200 m long, finds the floor and the plane is
                // placed 0.2 m above it; without a hit it goes 1.5 m below head height.
                if (Physics.Raycast(pos + Vector3.up * 30f, Vector3.down, out RaycastHit gh, 200f,
                                    AimMask(), QueryTriggerInteraction.Ignore))
                    pos = gh.point + Vector3.up * 0.2f;
                else
                    pos.y = Player.Head.position.y - 1.5f;
                // The rotation points the plane's forward axis along the player's horizontal view
                // direction.
                Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);

                // networked spawn first; otherwise fall back to the stock spawn
                if (!Net.SpawnCrate(barcode, pos, rot, false))
                    HelperMethods.SpawnCrate(barcode, pos, rot, Vector3.one, true, null, null);

                Notify(note);
            }
            catch (Exception e) { Instance?.LoggerInstance.Error("Could not spawn the bomber: " + e); }
        }

        // called by the network layer when a strike arrives from another player
        internal static void SpawnRemote(StrikeInfo info, string who)
        {
            // Incoming strikes are capped at MaxTotalStrikes and have Dir and Radius normalized
            // before use; they are never broadcast again.
            try
            {
                if (Strikes.Count >= MaxTotalStrikes)
                {
                    Instance?.LoggerInstance.Warning($"Too many strikes at once; skipped one from {who}");
                    return;
                }
                // A zero direction would make Normalize produce no usable heading, so world
                // forward replaces it first.
                if (info.Dir.sqrMagnitude < 0.001f) info.Dir = Vector3.forward;
                info.Dir.Normalize();
                // Example: a received radius of 500 becomes 100, and 0 becomes 1.
                info.Radius = Mathf.Clamp(info.Radius, 1f, 100f);   // a malicious event shouldn't be able to nuke the whole map
                // The single-argument Strike constructor is used for remote strikes, unlike the
                // local paths that pass a source or a local-effects flag.
                Strikes.Add(new Strike(info));
                // Instant (bomber) blasts also trigger Bomber.RemoteBlast and return before the
                // debug report.
                if (info.Instant)
                {
                    Bomber.RemoteBlast(info.Target);
                    Notify($"{who} dropped a nuke from the bomber!", NotificationType.Warning);
                    return;
                }
                string dist = Player.Head != null ? $" {Vector3.Distance(Player.Head.position, info.Target):0} m away" : "";
                Notify($"{who} called a nuke!{dist} Impact in ~{Strike.TimeToImpact:0} s", NotificationType.Warning);
                Diag.Report("remote strike", Strikes.Count);
            }
            catch (Exception e) { Instance?.LoggerInstance.Error($"Could not spawn strike from {who}: " + e); }
        }

        /// <summary>
        /// Inverting the constant gives a mask of every layer except those whose bits are set in
        /// it.
        /// </summary>
        private static int AimMask()
        {
            // layers the aiming rays may hit
            return ~2106327852;
        }

        /// <summary>
        /// A failing popup is ignored, but the message is always written to the log as well.
        /// </summary>
        internal static void Notify(string msg, NotificationType type = NotificationType.Information)
        {
            try { Notifier.Send(new Notification { Title = "Nuke Strike", Message = msg, Type = type, PopupLength = 3f, ShowTitleOnPopup = true }); }
            catch { }
            Instance?.LoggerInstance.Msg(msg);
        }

        // removes everything the mod put on the level
        internal static void ClearAll()
        {
            // Subsystems are cleared first, then each strike is destroyed with its errors ignored,
            // and only then is the list emptied.
            MapNukes.Clear();
            Bomber.Clear();
            TimelineSupport.Clear();
            OtherPlayers.Clear();
            foreach (var s in Strikes) { try { s.Destroy(); } catch { } }
            Strikes.Clear();
        }

        /// <summary>
        /// Passing who = null both broadcasts the clear and shows a notification to the local
        /// player.
        /// </summary>
        private static void ClearFromMenu()
        {
            Clear(broadcast: true, null);
        }

        // clears strikes and the crates we spawned; quiet (no notification) when it came from another player
        internal static void Clear(bool broadcast, string who)
        {
            // The count is taken before ClearAll empties the list, so the log and the notification
            // report what was cancelled.
            int n = Strikes.Count;
            ClearAll();
            int k = Crates.DestroyAll();
            if (broadcast) Net.BroadcastClear();
            Instance?.LoggerInstance.Msg($"[NukeStrike] Clear{(who != null ? $" (from {who})" : "")}: cancelled {n} strike(s), removed {k} crate object(s)");
            // Example: with no strikes and no crates (0 + 0), the player sees "Nothing to clear".
            if (who == null) Notify(n + k > 0 ? "Nukes cleared" : "Nothing to clear");
        }
    }

    /// <summary>
    /// Sends a controller vibration while ignoring null controllers and any exception from the
    /// haptics call.
    /// </summary>
    internal static class Haptics
    {
        public static void Pulse(BaseController c, float seconds, float amplitude)
        {
            if (c == null) return;
            // Amplitude is clamped to 0–1, so a 1.4 request plays at 1; the 80 is passed as the
            // frequency argument.
            try { c.HapticAction(0f, seconds, 80f, Mathf.Clamp01(amplitude)); } catch { }
        }
    }

    // ---------- other players ----------
    // One growing damage sphere per blast; damages other players in the lobby through Fusion
    internal class PlayerWave
    {
        private readonly Vector3 _pos;
        /// <summary>
        /// Derived from the blast radius: r = 18 gives a kill radius of 28.8 m and a hurt radius of
        /// 63 m.
        /// </summary>
        private readonly float _killR, _hurtR;
        private readonly string _what;
        private int _hit, _blocked;            // players damaged / protected by the lobby
        /// <summary>
        /// Once set, Step returns false immediately, so the summary is logged once only.
        /// </summary>
        private bool _reported;
        /// <summary>
        /// Handed to Net.HurtPlayers on every step and carried across steps for the wave's
        /// lifetime.
        /// </summary>
        private readonly HashSet<byte> _done = new HashSet<byte>();

        /// <summary>
        /// The wave stores no radius of its own; the caller grows it and passes it to Step.
        /// </summary>
        public PlayerWave(Vector3 pos, float r, string what)
        {
            _pos = pos;
            _killR = r * 1.6f;
            _hurtR = r * 3.5f;
            _what = what;
        }

        // the speed at which the wave grows
        public static float SpeedFor(float r) { return Mathf.Max(25f, r * 2.2f); }

        // returns false once the wave has passed: the caller retires it
        public bool Step(float waveRadius)
        {
            // Each call hands Net.HurtPlayers the current radius capped at the hurt radius;
            // outside a lobby nothing is damaged.
            if (_reported) return false;
            if (Net.InLobby)
                Net.HurtPlayers(_pos, Mathf.Min(waveRadius, _hurtR), _killR, _hurtR, _done, ref _hit, ref _blocked);
            // The wave stays alive until the caller's radius reaches the hurt radius, then reports
            // and retires.
            if (waveRadius < _hurtR) return true;
            _reported = true;
            // The summary is logged if anyone was hit or protected, or whenever in a lobby even
            // with zero hits.
            if (_hit + _blocked > 0 || Net.InLobby)
                MelonLoader.MelonLogger.Msg($"[NukeStrike] [pvp] {_what}: {_hit} other player(s) damaged through Fusion" + (_blocked > 0 ? $", {_blocked} protected by the lobby (friendly fire off / gamemode)" : ""));
            return false;
        }
    }

    /// <summary>
    /// Tracks damage waves for SkyGuard nukes spawned by this player, separately from the Strike
    /// list.
    /// </summary>
    internal static class OtherPlayers
    {
        /// <summary>
        /// False until the preferences exist, so spawns seen before initialization start no wave.
        /// </summary>
        public static bool Enabled
        {
            get { return NukeStrikeMod.PrefHurtOthers != null && NukeStrikeMod.PrefHurtOthers.Value; }
        }

        // a SkyGuard nuke this player spawned: start a wave that damages other players
        public static void SpawnedByMe(string barcode, GameObject go)
        {
            // Works only when hurting other players is on and the object exists.
            if (!Enabled || go == null) return;
            string name = go.name ?? "";
            // Matches by an object name starting with SkyGuard_Nuke, or by a barcode containing
            // both SkyGuard and Nuke.
            if (!(name.StartsWith("SkyGuard_Nuke") || (barcode != null && barcode.Contains("SkyGuard") && barcode.Contains("Nuke")))) return;
            string kind = name + " " + barcode;
            // The combined name and barcode string is what MapNukes.RadiusFor uses to choose the
            // radius.
            float r = MapNukes.RadiusFor(kind);
            // Speed is Max(25, r × 2.2): r = 8 gives 25 m/s and r = 18 gives 39.6 m/s.
            Waves.Add(new Wave { W = new PlayerWave(go.transform.position, r, "SkyGuard nuke"), Speed = PlayerWave.SpeedFor(r) });
            MelonLoader.MelonLogger.Msg($"[NukeStrike] [pvp] SkyGuard nuke at {go.transform.position} (R {r} m): damaging other players in the lobby");
        }

        /// <summary>
        /// Pairs a PlayerWave with the radius this class grows for it and the growth speed.
        /// </summary>
        private class Wave
        {
            public PlayerWave W;
            public float Radius;
            public float Speed;
        }

        private static readonly List<Wave> Waves = new List<Wave>();

        // called per frame by the mod's OnUpdate
        public static void Update(float dt)
        {
            // Walks backwards so RemoveAt can drop a finished wave without skipping the next one.
            for (int i = Waves.Count - 1; i >= 0; i--)
            {
                Wave w = Waves[i];
                bool alive;
                try
                {
                    // Example: at 39.6 m/s and dt = 0.02 the radius grows 0.792 m per frame,
                    // reaching the 63 m hurt radius of r = 18 after about 1.6 s.
                    w.Radius += w.Speed * dt;
                    alive = w.W.Step(w.Radius);
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Warning("[NukeStrike] [pvp] stopped a SkyGuard wave: " + e.Message);
                    alive = false;
                }
                if (!alive) Waves.RemoveAt(i);
            }
        }

        /// <summary>
        /// Drops pending waves without reporting them; ClearAll calls this when the level unloads
        /// or a clear runs.
        /// </summary>
        public static void Clear()
        {
            Waves.Clear();
        }
    }
}
