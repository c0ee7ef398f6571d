using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace NukeStrike
{
    // The bomber plane: a pallet crate that a player can climb into and fly.
    //  - Grab the boarding handle on the ladder to get into the seat.
    //  - The left stick is throttle and rudder, the right stick is pitch and roll like on a flight stick, and the
    //    trigger drops the nuke (and so does the NUKE button in the bay).
    //  - Flight is arcade: it climbs when you pull the stick back, banks into turns, and sinks without
    //    speed. The mod moves the plane's Rigidbody itself (MovePosition/MoveRotation while it's kinematic,
    //    velocities otherwise), asking Fusion for ownership when the plane is synced.
    //  - Hold B to get out: the rig is teleported next to the plane.
    // Bomb and blast crates are spawned through Fusion in a lobby and locally otherwise. The mod finds the
    // planes, the bombs and the blasts itself by watching crates spawn (Bomber.Seen).
    internal static class Bomber
    {
        public const string Barcode = "zenratro.NukeStrike.Spawnable.NukeBomber";
        public const string SpiritBarcode = "zenratro.NukeStrike.Spawnable.SpiritBomber";
        internal const string BombBarcode = "zenratro.NukeStrike.Spawnable.NukeStrikeFallingBomb";
        /// <summary>
        /// The suffix is one of DropBombSpeeds; CrateSpeed reads it back from the object's name.
        /// </summary>
        internal const string DropBombPrefix = "zenratro.NukeStrike.Spawnable.NukeStrikeBomb"; // + 25/35/45
        internal const string BlastLarge = "zenratro.NukeStrike.Spawnable.NukeStrikeBlastLarge";
        internal const string BlastHuge = "zenratro.NukeStrike.Spawnable.NukeStrikeBlastHuge";

        private const float DoorSpeed = 1.6f;      // how fast the bay doors open or close (fraction per second)
        private const float DoorHold = 1.3f;       // the bay stays open this long after a drop
        private const float ButtonReach = 0.08f;   // hand-to-button-cap distance that presses it

        private const float GrabRadius = 0.35f;    // the hand has to be this close to the handle to board
        private const float ExitHold = 1f;         // hold B this long to get out
        private const float SpawnWait = 2.5f;      // how long to wait for a spawned crate before trying locally
        private const float DropCooldown = 2f;     // between bombs
        private const float BombTimeout = 60f;     // a bomb still falling after this long is removed without a blast
        private const float OutOfWorldY = -1500f;  // below the map entirely
        private const int MaxBombsInAir = 4;       // don't let them pile up

        private static Il2CppStructArray<RaycastHit> _hits;
        /// <summary>
        /// One 64-slot hit buffer, created on first use and shared by GroundY, BombImpact and
        /// Ground. Each caller reads all its hits before the next cast overwrites them. BombImpact
        /// finishes its sphere-cast loop before calling Ground. Hits beyond 64 in a single cast are
        /// dropped.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> Hits => _hits ?? (_hits = new Il2CppStructArray<RaycastHit>(64));
        private static readonly int[] DropBombSpeeds = { 25, 35, 45 };

        // What a plane can do.
        private sealed class Tuning
        {
            public string Name;
            public float MaxSpeed, StallSpeed, TakeoffSpeed;
            public float PitchRate, RollRate, MaxPitch, MaxRoll;
            public float Accel, StickSmooth;
            public float Level;                        // how strongly the plane levels itself when let go
            public Vector3 CentreOfMass;               // local to the plane
        }

        private static readonly Tuning NukeTuning = new Tuning
        {
            Name = "Nuke Bomber", MaxSpeed = 45f, StallSpeed = 17f, TakeoffSpeed = 24f,
            PitchRate = 22f, RollRate = 45f, MaxPitch = 30f, MaxRoll = 50f,
            Accel = 5f, StickSmooth = 8f, Level = 1f, CentreOfMass = new Vector3(0f, 1.5f, 1f)
        };

        private static readonly Tuning SpiritTuning = new Tuning
        {
            Name = "Spirit Bomber", MaxSpeed = 45f, StallSpeed = 19f, TakeoffSpeed = 27f,
            PitchRate = 13f, RollRate = 26f, MaxPitch = 22f, MaxRoll = 40f,
            Accel = 3.2f, StickSmooth = 4f, Level = 0.6f, CentreOfMass = new Vector3(0f, 1.5f, -3f)
        };

        /// <summary>
        /// One bomber. Pos, Yaw, Pitch, Roll and Speed are the flight model, and Fly moves Rb to
        /// match them. The Net fields hold the last pose received from another player.
        /// </summary>
        private sealed class Plane
        {
            public GameObject Go;
            public Rigidbody Rb;
            public Transform Cockpit, Handle, BombBay, Ladder, Release;
            public Transform DoorL, DoorR, ButtonCap;
            public float Door, DoorTarget, CloseAt;
            public Vector3 KinVel;
            public bool DropQueued, ButtonHeld;
            public Transform[] Props;
            public Collider[] Cols;
            public Seat Seat;
            public Vector3 Pos;                         // where we think we are, meters
            public float Yaw, Pitch, Roll;              // degrees
            public float Speed;                         // m/s along the nose
            public float Throttle;                      // 0..1
            public float PropAngle;                     // propeller spin travel, degrees
            /// <summary>
            /// Register switches to SpiritTuning by the object's name.
            /// </summary>
            public Tuning T = NukeTuning;               // the Nuke Bomber's settings unless it's the Spirit Bomber
            public float LastThrottleStep;
            public bool Airborne, Driving, FusionSynced;
            /// <summary>
            /// Starts above the 2 s cutoff, so a new plane is not following anyone until a remote
            /// pose arrives.
            /// </summary>
            public float NetAge = 99f;                  // seconds since we last heard another player's pose for this plane
            public Vector3 NetPos;
            public Vector3 NetVel;
            public Quaternion NetRot;
            public float SendTimer;
        }

        private static readonly List<GameObject> PendingPlanes = new List<GameObject>();
        private static readonly List<Plane> Planes = new List<Plane>();
        private static readonly List<Bomb> Bombs = new List<Bomb>();
        /// <summary>
        /// Pairs of (rig or held collider, plane collider). The set dedupes the three-second
        /// refresh and lists exactly what IgnorePlane(…, false) must restore.
        /// </summary>
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        private static Plane _flying;
        private static float _holdB, _dropCooldown, _bumpCooldown, _statusTimer;
        private static Vector2 _left, _right;
        private static bool _trigger;
        private static string _logFile;
        private static int _dropCount;
        private static float _frameSum, _frameMax, _ignoreTimer;   // the status frame numbers and the ignore refresh
        private static int _frameCount, _slowFrames;
        private static System.IO.StreamWriter _dbg;  // flight debug: frame times, steps, body jumps and plane lag side by side
        private static int _stepsThisFrame, _stepsMax, _stepsMin = 99, _dbgFrames;
        private static float _dbgTimer, _dbgFrameMax, _dbgFrameSum, _dbgJumpMax, _dbgJumpSum, _dbgLagMax, _dbgFlush;
        private static Vector3 _lastHeadLocal, _lastPelvisLocal;
        private static bool _haveHead, _havePelvis;
        private static Transform _pelvis;          // a body bone: its local position is what the body does, without any arm IK
        private static float _dbgPelvisMax, _dbgPelvisSum;
        private static string _rigInterp = "?";
        /// <summary>
        /// -1 is not a FlightSmoothing value, so the first LateUpdate while flying always differs
        /// from NukeStrikeMod.Smoothing and runs ApplySmoothing. Resetting to -1 forces it again.
        /// </summary>
        private static FlightSmoothing _applied = (FlightSmoothing)(-1);   // the flight smoothing last applied to the plane's Rigidbody

        private static void Log(string msg)
        {
            NukeStrikeMod.Instance?.LoggerInstance.Msg("[Bomber] " + msg);
            try
            {
                if (_logFile == null)
                {
                    _logFile = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NukeStrike_bomber_log.txt");
                    System.IO.File.WriteAllText(_logFile, $"NukeStrike bomber log, {DateTime.Now}\n");
                }
                System.IO.File.AppendAllText(_logFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        // ----------------------------------------------------------------- spawn detection

        // A crate spawned: planes are set up on the next Update, bomb and blast crates are matched to the drops.
        public static void Seen(Poolee poolee, GameObject go)
        {
            if (go == null) return;
            string barcode = null;
            // Reading the crate barcode can throw; barcode then stays null and the name prefixes
            // decide.
            try { barcode = poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode.ID : null; }
            catch { }

            // With no barcode, planes are recognised by name prefix. They are only queued here;
            // Update registers them on the next frame and skips destroyed or already known ones.
            if (barcode == Barcode || barcode == SpiritBarcode ||
                (barcode == null && (go.name.StartsWith("NukeBomber") || go.name.StartsWith("SpiritBomber"))))
            {
                PendingPlanes.Add(go);
            }
            else if (barcode == BombBarcode ||
                     (barcode != null && barcode.StartsWith(DropBombPrefix)) ||
                     (barcode == null && (go.name.StartsWith("NukeStrikeFallingBomb") ||
                                          go.name.StartsWith("NukeStrikeBomb"))))
            {
                OnBombSpawned(go);
            }
            else if (barcode == BlastLarge || barcode == BlastHuge ||
                     (barcode == null && go.name.StartsWith("NukeStrikeBlast")))
            {
                OnBlastSpawned(go);
            }
        }

        // Forget every bomb and blast, and the planes that are gone; a plane still in the level (a clear from the
        // menu or the lobby leaves it there) stays known, and whoever flies it keeps flying.
        public static void Clear()
        {
            PendingPlanes.Clear();
            // Bombs, drops and blasts are forgotten, but every plane still alive stays.
            Planes.RemoveAll(p => p.Go == null);
            Bombs.Clear();
            PendingDrops.Clear();
            Blasts.Clear();
            OtherBombs.Clear();
            // Ignored pairs and _flying are kept while a live plane is still flown; AfterExit
            // needs those pairs to restore the collisions.
            if (_flying == null || _flying.Go == null)
            {
                Ignored.Clear();
                _flying = null;
                _applied = (FlightSmoothing)(-1);
            }
            _holdB = 0f;
        }

        // ------------------------------------------------------------- flight debug
        // While flying: applies the chosen flight smoothing and writes the flight debug log twice a second:
        // frame times, physics steps per frame, how far the head and the pelvis jump relative to the plane,
        // and how far the drawn plane lags behind its physics position.
        public static void LateUpdate()
        {
            var p = _flying;
            // Physics steps are counted in FixedUpdate and read and reset here once per rendered
            // frame.
            int steps = _stepsThisFrame;
            _stepsThisFrame = 0;
            if (p == null || p.Go == null || Player.Head == null)
            {
                _haveHead = _havePelvis = false;
                return;
            }
            try
            {
                if (_applied != NukeStrikeMod.Smoothing) ApplySmoothing(p);

                float ms = Time.unscaledDeltaTime * 1000f;
                _dbgFrames++;
                _dbgFrameSum += ms;
                if (ms > _dbgFrameMax) _dbgFrameMax = ms;
                if (steps < _stepsMin) _stepsMin = steps;
                if (steps > _stepsMax) _stepsMax = steps;

                Vector3 head = p.Go.transform.InverseTransformPoint(Player.Head.position);
                if (_haveHead)
                {
                    // Metres to centimetres. The head is measured in the plane's local space, so
                    // only movement relative to the plane counts.
                    float jump = (head - _lastHeadLocal).magnitude * 100f;
                    _dbgJumpSum += jump;
                    if (jump > _dbgJumpMax) _dbgJumpMax = jump;
                }
                _lastHeadLocal = head;
                _haveHead = true;

                // Difference between where the plane is drawn and where its body is, in cm.
                float lag = (p.Go.transform.position - p.Rb.position).magnitude * 100f;
                if (lag > _dbgLagMax) _dbgLagMax = lag;

                if (_pelvis != null)
                {
                    Vector3 pelvis = p.Go.transform.InverseTransformPoint(_pelvis.position);
                    if (_havePelvis)
                    {
                        float jump = (pelvis - _lastPelvisLocal).magnitude * 100f;
                        _dbgPelvisSum += jump;
                        if (jump > _dbgPelvisMax) _dbgPelvisMax = jump;
                    }
                    _lastPelvisLocal = pelvis;
                    _havePelvis = true;
                }

                // The timer is decremented inside the test, so a line is written every 0.5 s.
                if ((_dbgTimer -= Time.unscaledDeltaTime) <= 0f)
                {
                    _dbgTimer = 0.5f;
                    float hz = 0f;
                    try { hz = UnityEngine.XR.XRDevice.refreshRate; } catch { }
                    if (_dbg == null)
                    {
                        _dbg = new System.IO.StreamWriter(System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NukeStrike_flight_debug.txt"), true);
                        _dbg.WriteLine($"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} NukeStrike flight debug. jump = head movement relative to the plane per frame; lag = drawn plane vs physics position");
                    }
                    _dbg.WriteLine($"{DateTime.Now:HH:mm:ss.f} {p.T.Name} {NukeStrikeMod.Smoothing}: frame avg {_dbgFrameSum / Mathf.Max(1, _dbgFrames):F1} ms max {_dbgFrameMax:F0} ms; " +
                                   $"physics {Time.fixedDeltaTime * 1000f:F1} ms ({1f / Time.fixedDeltaTime:F0} Hz), headset {hz:F0} Hz, steps/frame {_stepsMin}-{_stepsMax}; " +
                                   $"speed {p.Speed:F0} m/s; head jump avg {_dbgJumpSum / Mathf.Max(1, _dbgFrames):F1} cm max {_dbgJumpMax:F1} cm; " +
                                   $"pelvis jump avg {_dbgPelvisSum / Mathf.Max(1, _dbgFrames):F1} cm max {_dbgPelvisMax:F1} cm; plane lag max {_dbgLagMax:F0} cm (body drawn: {_rigInterp}); head at {head:F2}");
                    _dbgFrames = 0;
                    _dbgPelvisMax = _dbgPelvisSum = _dbgLagMax = _dbgJumpMax = _dbgJumpSum = _dbgFrameMax = _dbgFrameSum = 0f;
                    _stepsMin = 99;
                    _stepsMax = 0;
                    // _dbgFlush starts at 0, so the first write is flushed. After that every tenth
                    // write (5 s) is flushed.
                    if ((_dbgFlush -= 0.5f) <= 0f)
                    {
                        _dbgFlush = 5f;
                        _dbg.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                Log("flight debug: " + e.Message);
                // The next frame starts a fresh head measurement instead of comparing across the
                // failure.
                _haveHead = false;
            }
        }

        // What the rig's bodies have set: Interpolate when at least as many interpolate as do anything else,
        // Extrapolate when more extrapolate than not, None otherwise (Interpolate without a rig). Also finds
        // the pelvis for the flight debug.
        private static RigidbodyInterpolation BodyInterpolation()
        {
            _pelvis = null;
            _havePelvis = false;
            var rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) { _rigInterp = "no rig"; return RigidbodyInterpolation.Interpolate; }
            var rbs = rig.physicsRig.GetComponentsInChildren<Rigidbody>(false);
            int none = 0, interp = 0, extrap = 0;
            foreach (var rb in rbs)
            {
                if (rb == null) continue;
                if (rb.interpolation == RigidbodyInterpolation.None) none++;
                else if (rb.interpolation == RigidbodyInterpolation.Interpolate) interp++;
                else extrap++;
                // The first body whose name contains "pelvis" is used.
                if (_pelvis == null && rb.name.ToLowerInvariant().Contains("pelvis")) _pelvis = rb.transform;
            }
            // Vote among the rig's bodies, with ties going to Interpolate. Example: 10
            // interpolated, 10 not, 5 extrapolated → Interpolate. 3, 4 and 5 → Extrapolate.
            _rigInterp = $"{(interp >= none && interp >= extrap ? RigidbodyInterpolation.Interpolate : extrap > none ? RigidbodyInterpolation.Extrapolate : RigidbodyInterpolation.None)} " +
                         $"({interp} interpolated, {none} not, {extrap} extrapolated; " +
                         $"pelvis {(_pelvis != null ? _pelvis.name : "not found")})";
            return interp >= none && interp >= extrap ? RigidbodyInterpolation.Interpolate
                 : extrap > none ? RigidbodyInterpolation.Extrapolate : RigidbodyInterpolation.None;
        }

        private static void ApplySmoothing(Plane p)
        {
            _applied = NukeStrikeMod.Smoothing;
            var bodyMode = BodyInterpolation();
            // Kinematic makes the body kinematic. Off draws it without interpolation, and
            // Interpolate copies the rig's vote. Every other mode draws it interpolated.
            p.Rb.isKinematic = _applied == FlightSmoothing.Kinematic;
            p.Rb.interpolation = _applied == FlightSmoothing.Off ? RigidbodyInterpolation.None
                : _applied == FlightSmoothing.Interpolate ? bodyMode : RigidbodyInterpolation.Interpolate;
            Log($"flight smoothing: {_applied} (kinematic {p.Rb.isKinematic}, plane drawn {p.Rb.interpolation}; your body: {_rigInterp})");
            try { _dbg?.WriteLine($"{DateTime.Now:HH:mm:ss.f} switched to {_applied}"); } catch { }
        }

        public static void Update()
        {
            // Set up the planes that spawned since the last frame.
            if (PendingPlanes.Count > 0)
            {
                foreach (var go in PendingPlanes)
                    if (go != null && !Planes.Exists(p => p.Go == go))
                    {
                        try { Register(go); }
                        catch (Exception e) { Log("could not set up a bomber: " + e); }
                    }
                PendingPlanes.Clear();
            }

            // Forget planes that are gone or inactive, except the one being flown.
            Planes.RemoveAll(p => p.Go == null || (!p.Go.activeInHierarchy && p != _flying));
            if (_dropCooldown > 0f) _dropCooldown -= Time.deltaTime;
            if (_bumpCooldown > 0f) _bumpCooldown -= Time.deltaTime;

            try { UpdatePlayer(); }
            catch (Exception e) { Log("update failed: " + e); }
            try { UpdateDrops(); }
            catch (Exception e) { Log("drop update failed: " + e); }

            // While flying: count frame times, and refresh the collider ignores between you and the plane
            // every three seconds.
            if (_flying != null)
            {
                float ms = Time.unscaledDeltaTime * 1000f;
                _frameSum += ms; _frameCount++;
                if (ms > _frameMax) _frameMax = ms;
                if (ms > 20f) _slowFrames++;
                // _ignoreTimer starts at 0, so the first flying frame refreshes. The refresh then
                // repeats every 3 s to pick up objects grabbed since boarding.
                if ((_ignoreTimer -= Time.deltaTime) <= 0f && Player.RigManager != null)
                {
                    _ignoreTimer = 3f;
                    try { IgnorePlane(Player.RigManager, _flying, true); }
                    catch (Exception e) { Log("ignore refresh: " + e.Message); }
                }
            }

            // Once in a while, so the log says what is actually going on.
            if (_flying != null && (_statusTimer -= Time.deltaTime) <= 0f)
            {
                _statusTimer = 15f;
                var fp = _flying;
                string frames = _frameCount > 0
                    ? $"frames avg {_frameSum / _frameCount:F1} ms, worst {_frameMax:F0} ms, {_slowFrames} over 20 ms, fixed step {Time.fixedDeltaTime * 1000f:F1} ms"
                    : "no frames";
                _frameSum = _frameMax = 0f; _frameCount = _slowFrames = 0;
                if (fp.Go != null) Log($"status: {(fp.Airborne ? "flying" : "on the ground")}, {fp.Speed:F0} m/s, throttle {fp.Throttle * 100f:F0}%, at {fp.Go.transform.position}, seated {fp.Seat != null && fp.Seat.rigManager == Player.RigManager}, cooldown {Mathf.Max(0f, _dropCooldown):F1} s; {frames}; ignoring {Ignored.Count} collider pairs; {Status()}");
            }

            // Doors and propellers: every frame, whether or not anyone's flying.
            foreach (var p in Planes)
            {
                try { UpdateDoors(p); }
                catch (Exception e) { Log("doors failed: " + e.Message); }
                // 200°/s while driven, up to 1800°/s (5 turns per second) at full throttle. Props
                // stop when nobody drives.
                p.PropAngle += ((p.Driving ? 200f + 1600f * p.Throttle : 0f) * Time.deltaTime);
                foreach (var pr in p.Props)
                    if (pr != null) pr.localRotation = Quaternion.Euler(0f, 0f, p.PropAngle);
            }
        }

        // ------------------------------------------------------------------- fixed step
        // Flight, other players' planes and falling bombs run once per physics step.
        public static void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            _stepsThisFrame++;
            try
            {
                if (_flying != null) Fly(_flying, dt);
            }
            catch (Exception e)
            {
                Log("flight failed: " + e);
                // After a failure the plane stays in place, since Fly returns early until the next
                // boarding sets Driving again.
                _flying.Driving = false;
            }
            foreach (var p in Planes)
                if (p != _flying) FollowNet(p, dt);
            // Walks backwards so RemoveAt keeps the remaining indices valid.
            for (int i = Bombs.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (!UpdateBomb(Bombs[i], dt)) Bombs.RemoveAt(i);
                }
                catch (Exception e)
                {
                    Log("bomb failed: " + e);
                    Bombs.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------------- registration

        private static void Register(GameObject go)
        {
            var p = new Plane
            {
                Go = go,
                Rb = go.GetComponent<Rigidbody>(),
                Cockpit = go.transform.Find("Cockpit"),
                BombBay = go.transform.Find("BombBay"),
                Ladder = go.transform.Find("BoardingLadder")
            };
            p.Handle = p.Ladder != null ? p.Ladder.Find("BoardHandle") : null;
            if (go.name.StartsWith("SpiritBomber")) p.T = SpiritTuning;
            p.Release = go.transform.Find("BombRelease");
            p.DoorL = go.transform.Find("BayDoorL");
            p.DoorR = go.transform.Find("BayDoorR");
            var btn = go.transform.Find("NukeButton");
            p.ButtonCap = btn != null ? btn.Find("Cap") : null;
            // A plane missing these parts is never added to Planes, so it cannot be boarded.
            if (p.Rb == null || p.Cockpit == null || p.Handle == null)
            {
                Log($"{go.name}: missing Rigidbody/Cockpit/BoardHandle (old pallet?)");
                return;
            }
            // The propellers: PropHub1..4 under the model.
            var props = new List<Transform>();
            var model = go.transform.Find("Model");
            if (model != null)
                for (int i = 1; i <= 4; i++)
                {
                    var pr = model.Find($"PropHub{i}");
                    if (pr != null) props.Add(pr);
                }
            p.Props = props.ToArray();
            p.Cols = go.GetComponentsInChildren<Collider>(true);

            // Center of mass from the plane's tuning.
            p.Rb.centerOfMass = p.T.CentreOfMass;
            p.Rb.interpolation = RigidbodyInterpolation.Interpolate;

            p.Seat = MakeSeat(p);

            Planes.Add(p);
            Log($"{p.T.Name} spawned at {go.transform.position}{(p.DoorL != null ? " (bay doors, NUKE button)" : "")}; " +
                $"seat {(p.Seat != null ? "ready at " + SafeButt(p.Seat) : "FAILED")}");
        }

        // A seat parented to the cockpit, with footholds and a trigger box, moved so that its butt target
        // sits at the cockpit.
        private static Seat MakeSeat(Plane p)
        {
            try
            {
                var go = new GameObject("NukeBomberSeat");
                // Components added while inactive do not run Awake until activation, so the seat
                // is fully set up when it wakes.
                go.SetActive(false);
                go.transform.SetParent(p.Cockpit, false);
                var ft = new GameObject("FootLf").transform;
                ft.SetParent(go.transform, false);
                ft.localPosition = new Vector3(-0.14f, 0.02f, 1.19f);
                var fr = new GameObject("FootRt").transform;
                fr.SetParent(go.transform, false);
                fr.localPosition = new Vector3(0.14f, 0.02f, 1.19f);
                var box = go.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = new Vector3(0.5f, 0.2f, 0.5f);
                var seat = go.AddComponent<Seat>();
                seat.seatRb = p.Rb;
                seat.footLf = ft;
                seat.footRt = fr;
                seat.minSeatBounds = new Vector3(0.1f, 0.05f, 0.1f);
                seat.maxSeatBounds = new Vector3(0.25f, 0.1f, 0.2f);
                seat.spineRom = new Vector4(60f, 180f, 60f, 40f);
                seat.primaryUpDown = (Seat.AxisAssignment)4;
                seat.primaryLeftRight = (Seat.AxisAssignment)4;
                seat.secondaryUpDown = (Seat.AxisAssignment)4;
                seat.secondaryLeftRight = (Seat.AxisAssignment)4;
                seat.blockUnseatAction = true;
                go.SetActive(true);
                // Needs the seat active. It shifts the whole seat so its butt target sits on the
                // Cockpit transform.
                go.transform.position += p.Cockpit.position - SafeButt(seat);
                return seat;
            }
            catch (Exception e)
            {
                Log("could not make the seat: " + e);
                return null;
            }
        }

        private static Vector3 SafeButt(Seat seat)
        {
            try { return seat.buttTargetInWorld; }
            catch { return seat.transform.position; }
        }

        // ------------------------------------------------------------- boarding & egress

        private static void UpdatePlayer()
        {
            var rig = Player.RigManager;
            if (rig == null) return;
            var rightC = Player.RightController;
            var leftC = Player.LeftController;
            if (leftC == null || rightC == null) return;
            float dt = Time.deltaTime;

            if (_flying != null)
            {
                var p = _flying;
                if (p.Go == null || p.Seat == null || p.Seat.rigManager != rig)
                {
                    Log("out of the seat (not by B)");
                    AfterExit(rig, false);
                    return;
                }
                // Frame-rate independent smoothing. With StickSmooth 8 the stick covers half the
                // gap in ln2/8 ≈ 87 ms. The Spirit Bomber (4) takes about 173 ms.
                float smooth = 1f - Mathf.Exp(-p.T.StickSmooth * dt);
                _left = Vector2.Lerp(_left, leftC.GetThumbStickAxis(), smooth);
                _right = Vector2.Lerp(_right, rightC.GetThumbStickAxis(), smooth);

                // Only the press edge past 0.7 drops, so holding the trigger drops once.
                bool trigger = rightC.GetPrimaryInteractionButtonAxis() > 0.7f;
                if (trigger && !_trigger) Drop(p, "trigger");
                _trigger = trigger;
                if (p.ButtonCap != null) UpdateButton(p);

                // Releasing B resets the hold, so the 1 s has to be continuous.
                _holdB = rightC.GetBButton() ? _holdB + dt : 0f;
                if (_holdB >= ExitHold)
                {
                    _holdB = 0f;
                    Log("B held: getting out");
                    try { p.Seat.EgressRig(true); } catch (Exception e) { Log("EgressRig: " + e.Message); }
                    AfterExit(rig, true);
                }
                return;
            }

            // Not flying anything: watch for someone boarding.
            foreach (var p in Planes)
            {
                if (p.Seat == null) continue;
                // sqrMagnitude 4 is 2 m/s.
                if (p.Rb.velocity.sqrMagnitude > 4f) continue;        // no boarding a plane that's moving
                if (Grabs(p, Player.LeftHand, leftC) || Grabs(p, Player.RightHand, rightC))
                {
                    Board(rig, p);
                    return;
                }
            }
        }

        private static bool Grabs(Plane p, Hand hand, BaseController c)
        {
            // The grip has to be at least 0.6 closed.
            if (hand == null || c.GetGripForce() < 0.6f) return false;
            // The handle runs from 0.8 m below to 0.9 m above the BoardHandle, along the plane's up axis
            var a = p.Handle.position - p.Go.transform.up * 0.80f;
            var b = p.Handle.position + p.Go.transform.up * 0.90f;
            var hp = hand.transform.position;
            var ab = b - a;
            // Closest point on the 1.7 m handle segment. The clamp keeps it between the ends.
            Vector3 closest = a + ab * Mathf.Clamp01(Vector3.Dot(hp - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(hp, closest) < GrabRadius;
        }

        private static void Board(RigManager rig, Plane p)
        {
            IgnorePlane(rig, p, true);

            bool tp = false;
            // A refused teleport still lets IngressRig try. Boarding only counts if the seat then
            // holds this rig.
            try { tp = p.Seat.TeleportRigToSeat(rig); }   // puts the rig exactly in the seat, if the seat thinks it fits
            catch (Exception ex) { Log("TeleportRigToSeat: " + ex.Message); }
            p.Seat.IngressRig(rig);

            bool seated = p.Seat.rigManager == rig;
            p.FusionSynced = Net.IsSynced(p.Rb);
            Log($"boarding: teleport {(tp ? "ok" : "refused")}, seat rig is us: {seated}" +
                (Net.InLobby ? $", Fusion syncs the plane: {p.FusionSynced}" : ""));
            if (!seated)
            {
                IgnorePlane(rig, p, false);
                NukeStrikeMod.Notify("Couldn't get into the bomber (see log)", BoneLib.Notifications.NotificationType.Error);
                return;
            }

            _flying = p;
            _holdB = 0f;
            _left = _right = Vector2.zero;
            // A trigger held while boarding does not drop a bomb until it is released and pulled
            // again.
            _trigger = true;                               // no drop until the trigger has been released
            p.Pos = p.Rb.position;
            var e = p.Go.transform.eulerAngles;
            p.Yaw = e.y;
            // Pitch and roll start at 0, so the first flight step sets the plane level at its
            // current heading.
            p.Pitch = p.Roll = p.Speed = p.Throttle = 0f;
            p.LastThrottleStep = 0f;
            p.Airborne = false;
            p.Driving = true;
            // Gravity stays off while flown because the flight model does its own sinking.
            // AfterExit turns it back on.
            p.Rb.useGravity = false;

            if (Net.TakeOwnershipIfNeeded(p.Rb)) Log("asked Fusion for the plane's ownership");
            NukeStrikeMod.Notify("Left stick: throttle / rudder. Right stick: pitch / roll. Right trigger: drop the nuke. Hold B: get out.",
                                 BoneLib.Notifications.NotificationType.Information);
            try { Haptics.Pulse(Player.LeftController, 0.3f, 0.6f); Haptics.Pulse(Player.RightController, 0.3f, 0.6f); }
            catch { }
        }

        // Out of the seat: close the bay, stop ignoring the plane's colliders, give the plane back to physics
        // and, when asked, teleport the rig next to it.
        private static void AfterExit(RigManager rig, bool teleport)
        {
            var p = _flying;
            _flying = null;
            _applied = (FlightSmoothing)(-1);        // ApplySmoothing will run again for the next plane you sit in, even when this one is gone
            if (p == null) return;
            p.DropQueued = false;
            // The doors start closing and the closed state is sent before anything else, even if
            // the plane is gone.
            SetDoors(p, 0f, true);            // the bays close when the plane is left
            IgnorePlane(rig, p, false);
            p.Driving = false;
            // A destroyed plane has no body to hand back.
            if (p.Go == null) return;

            p.Rb.isKinematic = false;
            p.Rb.interpolation = RigidbodyInterpolation.Interpolate;     // as set up in Register
            p.Rb.useGravity = true;
            if (!p.Airborne)
            {
                // A plane left on the ground keeps 20% of its speed and stops spinning. One left
                // in the air keeps its motion.
                p.Rb.velocity *= 0.2f;
                p.Rb.angularVelocity = Vector3.zero;
            }

            if (!teleport) return;
            // A few meters out to one side and ahead.
            var target = p.Go.transform.position - p.Go.transform.right * 4f + p.Go.transform.forward * 9f;
            float ground = GroundY(p, target + Vector3.up * 3f, 30f);
            // Ground more than 6 m down, or none within 27 m below the target: the rig goes 1 m
            // above plane height. Example: plane at 50 m, ground at 48 m → 48.1 m. Ground at 40 m
            // → 51 m.
            target.y = float.IsNegativeInfinity(ground) || target.y - ground > 6f ? target.y + 1f : ground + 0.1f;
            bool ok = false;
            try { ok = rig.Teleport(target, true); } catch (Exception e) { Log("Teleport: " + e.Message); }
            Log($"out at {target} (teleport {ok})");
        }

        // Gets the player out of the plane they're flying.
        public static void ForceExit()
        {
            var rig = Player.RigManager;
            if (_flying == null || rig == null)
            {
                NukeStrikeMod.Notify("You're not in a bomber", BoneLib.Notifications.NotificationType.Information);
                return;
            }
            try { _flying.Seat.EgressRig(true); } catch { }
            AfterExit(rig, true);
        }

        // The rig's colliders (and whatever its hands hold) must not hit the plane. The ignored pairs are
        // recorded so that they can all be restored when the plane is left.
        private static void IgnorePlane(RigManager rig, Plane p, bool ignore)
        {
            if (!ignore)
            {
                // This restores every recorded pair, whichever plane p is. Only the flown plane's
                // pairs are ever added.
                foreach (var (a, b) in Ignored)
                    if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
                Ignored.Clear();
                return;
            }
            if (rig.physicsRig == null) return;
            // Inactive colliders are included, so parts that turn on later do not collide with the
            // plane either.
            var mine = new List<Collider>(rig.physicsRig.GetComponentsInChildren<Collider>(true));
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                try
                {
                    // Held objects are added so whatever is in the hands passes through the plane
                    // too. A failure for one hand still lets the other be added.
                    var held = hand != null ? Player.GetObjectInHand(hand) : null;
                    var heldRb = held != null ? held.GetComponentInParent<Rigidbody>() : null;
                    if (heldRb != null) mine.AddRange(heldRb.GetComponentsInChildren<Collider>(true));
                }
                catch { }
            }
            foreach (var a in mine)
                foreach (var b in p.Cols)
                    if (a != null && b != null && Ignored.Add((a, b))) Physics.IgnoreCollision(a, b, true);
        }

        // ---------------------------------------------------------------------- flight dynamics

        private static void Fly(Plane p, float dt)
        {
            if (p.Go == null || !p.Driving) return;
            var rb = p.Rb;

            // Right stick: pitch (pull back = nose up) and roll. Left stick: throttle and rudder.
            p.Throttle = Mathf.Clamp01(p.Throttle + Dead(_left.y) * 0.45f * dt);
            // Throttle is quantised to quarters, so crossing 0.25, 0.5, 0.75 or 1 gives a haptic
            // tick either way. Example: 0.26 → 0.25.
            float step = Mathf.Floor(p.Throttle * 4f) / 4f;               // a gentle tick every quarter
            if (step != p.LastThrottleStep) { p.LastThrottleStep = step; Haptics.Pulse(Player.LeftController, 0.05f, 0.4f); }
            var t = p.T;
            float target = p.Throttle * t.MaxSpeed;
            // Speed eases toward throttle × MaxSpeed. It speeds up at the tuning's Accel and slows
            // at 1.5 m/s² in the air or 6 m/s² on the ground.
            p.Speed = Mathf.MoveTowards(p.Speed, target, (target > p.Speed ? t.Accel : (p.Airborne ? 1.5f : 6f)) * dt);

            float yokePitch = -Dead(_right.y);
            float yokeRoll = Dead(_right.x);
            float rudder = Dead(_left.x);
            // 0 at the stall speed, 1 at the takeoff speed
            float f = Mathf.InverseLerp(t.StallSpeed, t.TakeoffSpeed, p.Speed);

            if (!p.Airborne)
            {
                // Taxi / takeoff roll
                p.Yaw += rudder * Mathf.Lerp(30f, 8f, p.Speed / t.TakeoffSpeed) * dt * Mathf.Clamp01(p.Speed / 2f + 0.3f);
                p.Roll = Mathf.MoveTowards(p.Roll, 0f, 30f * dt);
                // Nose-up is only possible from 85% of takeoff speed (20.4 m/s for the Nuke
                // Bomber), up to 10°, and only when pulling back; Clamp01 drops a forward push.
                float wantPitch = p.Speed > t.TakeoffSpeed * 0.85f ? Mathf.Clamp01(yokePitch) * 10f : 0f;
                p.Pitch = Mathf.MoveTowards(p.Pitch, wantPitch, 8f * dt);

                Vector3 fwd = Quaternion.Euler(0f, p.Yaw, 0f) * Vector3.forward;
                p.Pos += fwd * p.Speed * dt;
                float ground = GroundY(p, p.Pos + Vector3.up * 3f, 12f);
                if (!float.IsNegativeInfinity(ground))
                    p.Pos.y = Mathf.Max(ground, Mathf.Lerp(p.Pos.y, ground, 1f - Mathf.Exp(-15f * dt)));
                else
                    p.Pos.y -= 9.81f * dt;
                // Takeoff needs takeoff speed and more than 4° of nose-up. At 8°/s that takes
                // about half a second of pulling back.
                if (p.Speed >= t.TakeoffSpeed && p.Pitch > 4f)
                {
                    p.Airborne = true;
                    // Lifting 5 cm keeps the same step's position above the ground it was just
                    // clamped to.
                    p.Pos.y += 0.05f;
                    Log($"takeoff at {p.Speed:F0} m/s");
                    Haptics.Pulse(Player.RightController, 0.2f, 0.5f);
                }
            }
            else
            {
                // Airborne: pitch and roll from the sticks, easing back level when let go
                p.Pitch += yokePitch * t.PitchRate * dt;
                // Self-levelling only acts while the stick is within 0.05 of centre after the dead
                // zone. Any held input stops it.
                if (Mathf.Abs(yokePitch) < 0.05f) p.Pitch = Mathf.MoveTowards(p.Pitch, 0f, 6f * t.Level * dt);
                p.Roll += yokeRoll * t.RollRate * dt;
                if (Mathf.Abs(yokeRoll) < 0.05f) p.Roll = Mathf.MoveTowards(p.Roll, 0f, 25f * t.Level * dt);
                // Below the takeoff speed the nose drops
                if (f < 1f) p.Pitch = Mathf.MoveTowards(p.Pitch, -12f, (1f - f) * 15f * dt);
                p.Pitch = Mathf.Clamp(p.Pitch, -t.MaxPitch, t.MaxPitch);
                p.Roll = Mathf.Clamp(p.Roll, -t.MaxRoll, t.MaxRoll);

                // Banked turn: g·tan(bank) / speed in degrees per second, plus the rudder; climbing costs speed.
                p.Yaw += (9.81f * Mathf.Tan(p.Roll * Mathf.Deg2Rad) / Mathf.Max(p.Speed, 15f) * Mathf.Rad2Deg + rudder * 8f) * dt;
                // Pitch trades speed at 4 m/s² · sin(pitch). A 30° climb loses 2 m/s², a dive
                // gains the same. Speed is capped at 1.2 × MaxSpeed (54 m/s for both planes).
                p.Speed = Mathf.Clamp(p.Speed - Mathf.Sin(p.Pitch * Mathf.Deg2Rad) * 4f * dt, 0f, t.MaxSpeed * 1.2f);
                // Below the takeoff speed the plane also sinks.
                Vector3 fwdF = Quaternion.Euler(-p.Pitch, p.Yaw, 0f) * Vector3.forward;
                // Sink rate is (1 - f) · 9 m/s: nothing at or above takeoff speed, 9 m/s at or
                // below the stall speed.
                Vector3 vel = fwdF * p.Speed + Vector3.down * ((1f - f) * 9f);
                p.Pos += vel * dt;

                // Touchdown and crash landing.
                float ground2 = GroundY(p, p.Pos + Vector3.up * 3f, 6f);
                if (!float.IsNegativeInfinity(ground2) && p.Pos.y <= ground2)
                {
                    float sink = -vel.y;
                    p.Pos.y = ground2;
                    p.Airborne = false;
                    // Gentle landing: sink under 7 m/s, less than 25° of bank, nose above -12°.
                    // sink is the whole downward speed, so a steep nose-down path counts too.
                    // Anything else is a crash: speed drops to 20% and throttle to 0.
                    if (sink < 7f && Mathf.Abs(p.Roll) < 25f && p.Pitch > -12f)
                    {
                        Log($"landed (sink {sink:F1} m/s, {p.Speed:F0} m/s)");
                        Haptics.Pulse(Player.LeftController, 0.15f, 0.5f);
                        Haptics.Pulse(Player.RightController, 0.15f, 0.5f);
                    }
                    else
                    {
                        p.Speed *= 0.2f;
                        p.Throttle = 0f;
                        Log($"hard landing (sink {sink:F1} m/s, roll {p.Roll:F0}, pitch {p.Pitch:F0})");
                        NukeStrikeMod.Notify("Crash landing!", BoneLib.Notifications.NotificationType.Warning);
                        Haptics.Pulse(Player.LeftController, 0.4f, 1f);
                        Haptics.Pulse(Player.RightController, 0.4f, 1f);
                    }
                }
            }

            // More than 6 m from where the plane really is: it hit something.
            if ((p.Pos - rb.position).sqrMagnitude > 36f)
            {
                p.Pos = rb.position;
                p.Speed *= 0.3f;
                if (_bumpCooldown <= 0f)
                {
                    _bumpCooldown = 2f;
                    Log("blocked: hit something");
                    NukeStrikeMod.Notify("Bump!", BoneLib.Notifications.NotificationType.Warning);
                }
            }

            // Move the Rigidbody: MovePosition/MoveRotation when it's kinematic, velocities otherwise.
            Quaternion rot = Quaternion.Euler(-p.Pitch, p.Yaw, -p.Roll);
            if (rb.isKinematic)
            {
                // A kinematic body gets no velocity from MovePosition. KinVel keeps the per-step
                // velocity for the pose sent to the lobby and for bombs dropped from this plane.
                p.KinVel = (p.Pos - rb.position) / dt;
                rb.MovePosition(p.Pos);
                rb.MoveRotation(rot);
            }
            else
            {
                // This velocity carries the body to Pos in exactly one physics step.
                rb.velocity = (p.Pos - rb.position) / dt;
                Quaternion dq = rot * Quaternion.Inverse(rb.rotation);
                dq.ToAngleAxis(out float ang, out Vector3 ax);
                // ToAngleAxis gives 0..360°. Mapping it to -180..180 turns the short way round. An
                // identity rotation yields a NaN or zero angle, and then no spin is set.
                if (ang > 180f) ang -= 360f;
                rb.angularVelocity = float.IsNaN(ax.x) || Mathf.Abs(ang) < 0.01f ? Vector3.zero : ax * (ang * Mathf.Deg2Rad / dt);
            }

            // Tell the rest of the lobby where the plane is, unless Fusion syncs it already.
            p.SendTimer -= dt;
            if (!p.FusionSynced && p.SendTimer <= 0f && Net.InLobby)
            {
                // 0.05 s is 20 pose messages per second.
                p.SendTimer = 0.05f;
                Net.SendBomberPose(p.Pos, rot, rb.isKinematic ? p.KinVel : rb.velocity);
            }
        }

        // Another player's pose for a bomber of theirs: the nearest plane within 300 m follows it
        // (FollowNet) until the poses stop coming for two seconds.
        public static void OnRemotePose(Vector3 pos, Quaternion rot, Vector3 vel)
        {
            Plane best = null;
            // Poses farther than 300 m from every plane are ignored.
            float bestD = 300f;
            foreach (var p in Planes)
            {
                if (p == _flying || p.Go == null) continue;
                // While following, the plane is matched by its last received position, otherwise
                // by its body. Consecutive poses then stay on the same plane as it moves.
                float d = Vector3.Distance(p.NetAge < 2f ? p.NetPos : p.Rb.position, pos);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best == null) return;
            if (best.NetAge >= 2f)
            {
                Log("following another player's bomber");
                // Kinematic while following, so physics does not fight the MovePosition calls in
                // FollowNet.
                best.Rb.isKinematic = true;
            }
            best.NetPos = pos;
            best.NetRot = rot;
            best.NetVel = vel;
            best.NetAge = 0f;
        }

        // (called from FixedUpdate)
        private static void FollowNet(Plane p, float dt)
        {
            // NetAge ≥ 2 means the plane is not following anyone. Age only advances while it is
            // below 2, so the switch back to physics happens once.
            if (p.Go == null || p.NetAge >= 2f) return;
            p.NetAge += dt;
            if (p.NetAge >= 2f)
            {
                p.Rb.isKinematic = false;          // no poses for two seconds: back to physics
                return;
            }
            float k = 1f - Mathf.Exp(-12f * dt);
            // The remote position is extrapolated by its velocity for the time since it arrived.
            // The body moves a fraction 1 - e^(-12·dt) toward it, about 21% per 50 Hz step.
            p.Rb.MovePosition(Vector3.Lerp(p.Rb.position, p.NetPos + p.NetVel * p.NetAge, k));
            p.Rb.MoveRotation(Quaternion.Slerp(p.Rb.rotation, p.NetRot, k));
        }

        /// <summary>
        /// Dead zone of 0.12, with the rest rescaled so ±1 still reaches ±1. Example: 0.56 → (0.56
        /// - 0.12) / 0.88 = 0.5.
        /// </summary>
        private static float Dead(float v) => Mathf.Abs(v) < 0.12f ? 0f : (v - Mathf.Sign(v) * 0.12f) / 0.88f;

        // The ground under a point, ignoring the plane, you, other rigs and loose objects
        private static float GroundY(Plane p, Vector3 from, float range)
        {
            float y = float.NegativeInfinity;
            var playerRoot = Player.RigManager != null ? Player.RigManager.transform : null;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, range, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                var tr = h.collider.transform;
                if (tr.IsChildOf(p.Go.transform)) continue;
                if (playerRoot != null && tr.IsChildOf(playerRoot)) continue;
                if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;          // loose objects aren't ground
                if (h.collider.GetComponentInParent<RigManager>() != null) continue;    // another player's rig
                if (h.point.y > y) y = h.point.y;
            }
            return y;
        }

        // -------------------------------------------------------------------- bombs

        // Whether a plane is being flown, and which one, for the rest of the mod.
        public static bool Flying => _flying != null;

        public static GameObject FlyingPlane => _flying == null ? null : _flying.Go;

        private static string Status()
            => $"strikes active {NukeStrikeMod.ActiveStrikes}, bombs falling {Bombs.Count}, bombs waiting to spawn {PendingDrops.Count}, blast crates alive {Blasts.Count}";

        private static void Drop(Plane p, string how)
        {
            // Planes without bay doors go straight to Release, which does its own checks.
            if (p.DoorL == null)
            {
                Release(p, how);          // planes without bay doors release right away
                return;
            }
            // Drop checks the same things as Release before opening the doors, so the bay only
            // opens for a drop Release would accept. Release checks again when the doors are open.
            if (!p.Airborne)
            {
                Log($"{how}: on the ground, no drop");
                NukeStrikeMod.Notify("Take off first!", BoneLib.Notifications.NotificationType.Information);
                return;
            }
            // Presses while the doors are still opening for a queued drop are ignored.
            if (p.DropQueued) return;
            if (_dropCooldown > 0f)
            {
                Log($"{how}: reloading ({_dropCooldown:F1} s left)");
                Haptics.Pulse(Player.RightController, 0.03f, 0.2f);
                return;
            }
            if (Bombs.Count + PendingDrops.Count >= MaxBombsInAir)
            {
                // Pending drops count too, so crates still on their way fill the limit of 4.
                Log($"{how}: {MaxBombsInAir} bombs already falling");
                NukeStrikeMod.Notify("Wait for a bomb to land", BoneLib.Notifications.NotificationType.Information);
                return;
            }

            p.DropQueued = true;
            SetDoors(p, 1f, true);        // the release happens when they are wide open (UpdateDoors)
            Log($"{how}: bay doors opening");
        }

        private static void Release(Plane p, string how)
        {
            if (!p.Airborne)
            {
                Log($"{how}: on the ground, no drop");
                NukeStrikeMod.Notify("Take off first!", BoneLib.Notifications.NotificationType.Information);
                return;
            }
            if (_dropCooldown > 0f)
            {
                Log($"{how}: reloading ({_dropCooldown:F1} s left)");
                Haptics.Pulse(Player.RightController, 0.03f, 0.2f);
                return;
            }
            if (Bombs.Count + PendingDrops.Count >= MaxBombsInAir)
            {
                Log($"{how}: {MaxBombsInAir} bombs already falling");
                NukeStrikeMod.Notify("Wait for a bomb to land", BoneLib.Notifications.NotificationType.Information);
                return;
            }
            // The cooldown starts before the spawn request, so a failed spawn still costs the 2 s.
            _dropCooldown = DropCooldown;

            int n = ++_dropCount;
            var at = BayPoint(p);
            var rot = DropHeading(p);
            var barcode = DropBarcode(p.Speed);

            // The pending drop is listed before the spawn is requested, so OnBombSpawned can match
            // the crate whenever it appears.
            var d = new PendingDrop { N = n, Barcode = barcode, At = Time.time };
            PendingDrops.Add(d);
            d.ViaFusion = Net.SpawnCrate(barcode, at, rot, false);
            if (!d.ViaFusion)
            {
                // Not through Fusion: spawn it locally
                SpawnLocal(barcode, at, rot, $"drop #{n} bomb");
            }

            Log($"drop #{n} ({how}, {p.T.Name}): bomb {barcode.Substring(barcode.LastIndexOf('.') + 1)} requested at {at} " +
                $"({p.Speed:F0} m/s, {(d.ViaFusion ? "through Fusion" : "local")}); {Status()}");
            Haptics.Pulse(Player.RightController, 0.25f, 0.8f);
        }

        // Where bombs leave the plane: BombRelease, else 2.6 m below the BombBay (or the plane itself).
        private static Vector3 BayPoint(Plane p)
            => p.Release != null
                ? p.Release.position
                : (p.BombBay != null ? p.BombBay.position : p.Go.transform.position) - p.Go.transform.up * 2.6f;

        // ------------------------------------------------------------------- bay doors

        // Target: 0 is closed, 1 is open. The other players are told, unless the change came from them.
        private static void SetDoors(Plane p, float target, bool send)
        {
            // Repeated calls with the same target change nothing and send nothing. Planes without
            // doors are ignored.
            if (p.DoorL == null || p.DoorTarget == target) return;
            p.DoorTarget = target;
            // Doors are sent with the plane's position; receivers apply them to their nearest door
            // plane within 300 m.
            if (send && Net.InLobby) Net.SendBomberDoors(p.Go.transform.position, target > 0.5f);
        }

        private static void UpdateDoors(Plane p)
        {
            if (p.DoorL == null || p.Go == null) return;
            float dt = Time.deltaTime;
            if (p.Door != p.DoorTarget)
            {
                // At 1.6 per second a full open or close takes 0.625 s. SmoothStep eases the
                // 0–100° swing at both ends.
                p.Door = Mathf.MoveTowards(p.Door, p.DoorTarget, DoorSpeed * dt);
                float ang = Mathf.SmoothStep(0f, 100f, p.Door);
                p.DoorL.localRotation = Quaternion.Euler(0f, 0f, -ang);
                if (p.DoorR != null) p.DoorR.localRotation = Quaternion.Euler(0f, 0f, ang);
            }

            // Door movement runs for every plane, but release and closing only for the one being
            // flown.
            if (p != _flying) return;                 // the crew only releases from the plane they're in
            // At 0.98 open, about 0.61 s after the doors start.
            if (p.DropQueued && p.Door >= 0.98f)
            {
                p.DropQueued = false;
                Release(p, "bay");
                // The doors close DoorHold (1.3 s) later, whether or not Release accepted the
                // drop.
                p.CloseAt = Time.time + DoorHold;
            }
            // CloseAt of 0 means no close is scheduled.
            if (!p.DropQueued && p.DoorTarget > 0.5f && p.CloseAt > 0f && Time.time >= p.CloseAt)
            {
                p.CloseAt = 0f;
                SetDoors(p, 0f, true);
                Log("bay doors closing");
            }
        }

        // The NUKE button inside the bay. Pressing it asks for a drop: the doors open first, the drop itself
        // then happens when the bay is wide open (UpdateDoors).
        private static void UpdateButton(Plane p)
        {
            // the press point sits 5 cm above the button's mount
            Vector3 cap = p.ButtonCap.parent.position + p.ButtonCap.parent.up * 0.05f;
            float d = float.MaxValue;
            if (Player.LeftHand != null) d = Mathf.Min(d, Vector3.Distance(Player.LeftHand.transform.position, cap));
            if (Player.RightHand != null) d = Mathf.Min(d, Vector3.Distance(Player.RightHand.transform.position, cap));
            // Press within 8 cm and release beyond 14 cm. The gap keeps a hand at the edge from
            // pressing over and over.
            if (!p.ButtonHeld && d < ButtonReach)
            {
                p.ButtonHeld = true;
                p.ButtonCap.localPosition = new Vector3(0f, -0.018f, 0f);         // pressed down
                Haptics.Pulse(Player.RightController, 0.08f, 0.9f);
                Drop(p, "NUKE button");
            }
            else if (p.ButtonHeld && d > 0.14f)
            {
                p.ButtonHeld = false;
                p.ButtonCap.localPosition = Vector3.zero;
            }
        }

        // Another player opened/closed that bomber's bay: nearest plane with doors within 300 m of the given position.
        public static void OnRemoteDoors(Vector3 pos, bool open)
        {
            Plane best = null;
            float bd = 300f;
            foreach (var p in Planes)
            {
                if (p == _flying || p.Go == null || p.DoorL == null) continue;
                float d = Vector3.Distance(p.Go.transform.position, pos);
                if (d < bd) { bd = d; best = p; }
            }
            if (best != null) SetDoors(best, open ? 1f : 0f, false);
        }

        // The bomb faces the plane's flat heading.
        private static Quaternion DropHeading(Plane p)
        {
            Vector3 f = Vector3.ProjectOnPlane(p.Go.transform.forward, Vector3.up);
            // A nose pointing straight up or down has no flat heading; world forward is used then.
            return Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward, Vector3.up);
        }

        // The bomb crate for the speed closest to the plane's, or the plain falling bomb when that crate
        // isn't installed.
        private static string DropBarcode(float speed)
        {
            // Nearest speed wins, and a tie keeps the lower one because the test is strict.
            // Example: 30 m/s → 25, 41 m/s → 45.
            int best = DropBombSpeeds[0];
            foreach (int s in DropBombSpeeds)
                if (Mathf.Abs(s - speed) < Mathf.Abs(best - speed)) best = s;
            string bc = DropBombPrefix + best;
            return Crates.Has(bc) ? bc : BombBarcode;
        }

        // "NukeStrikeBomb25" → 25 (0 when it isn't one of ours)
        private static float CrateSpeed(GameObject go)
        {
            string n = go.name;
            foreach (int s in DropBombSpeeds)
                if (n.StartsWith("NukeStrikeBomb" + s)) return s;
            return 0f;
        }

        // A new bomb must not hit the planes or the other bombs.
        private static void IgnorePlanesAndBombs(GameObject go)
        {
            var cols = go.GetComponentsInChildren<Collider>(true);
            foreach (var p in Planes)
            {
                if (p.Cols == null) continue;
                foreach (var a in cols)
                    foreach (var b in p.Cols)
                        if (a != null && b != null) Physics.IgnoreCollision(a, b, true);
            }
            foreach (var b in Bombs)
            {
                if (b.Go == null) continue;
                foreach (var a in b.Go.GetComponentsInChildren<Collider>(true))
                    foreach (var c in cols)
                        if (a != null && c != null) Physics.IgnoreCollision(a, c, true);
            }
            foreach (var g in OtherBombs)
            {
                if (g == null || g == go) continue;
                foreach (var a in g.GetComponentsInChildren<Collider>(true))
                    foreach (var c in cols)
                        if (a != null && c != null) Physics.IgnoreCollision(a, c, true);
            }
        }

        // Spawn locally, no Fusion involved: nobody else gets the crate.
        private static bool SpawnLocal(string barcode, Vector3 at, Quaternion rot, string what)
        {
            try
            {
                HelperMethods.SpawnCrate(barcode, at, rot, Vector3.one, true);
                return true;
            }
            catch (Exception e)
            {
                Log($"{what}: local spawn failed: " + e.Message);
                return false;
            }
        }

        // A bomb crate appeared: ignore the planes' and bombs' colliders. Our own pending drop takes it and
        // places it at the bay; any other is another player's bomb.
        private static void OnBombSpawned(GameObject go)
        {
            try { IgnorePlanesAndBombs(go); } catch { }

            // Not flying, or no drop waiting: the crate is tracked as another player's bomb.
            // Otherwise the oldest pending drop takes it, first in, first out.
            if (_flying == null || PendingDrops.Count == 0)
            {
                OtherBombs.Add(go);       // another player's bomber
                return;
            }
            var d = PendingDrops[0];
            PendingDrops.RemoveAt(0);

            var p = _flying;
            var rb = go.GetComponent<Rigidbody>();
            if (rb == null)
            {
                Log($"drop #{d.N}: bomb crate has no Rigidbody (old pallet?)");
                return;
            }
            var at = BayPoint(p);
            // Both the body and the transform are moved, so the first physics step starts at the
            // bay.
            rb.position = at;
            go.transform.position = at;

            float speed = CrateSpeed(go);
            // Speed crates keep the velocity they spawn with. The rest inherit the plane's
            // velocity, taken from KinVel when the plane is kinematic.
            if (speed <= 0f) rb.velocity = p.Rb.isKinematic ? p.KinVel : p.Rb.velocity;     // crates without a speed of their own fall with the plane's velocity
            rb.angularVelocity = Vector3.zero;
            var cap = go.GetComponent<CapsuleCollider>();
            Bombs.Add(new Bomb
            {
                Go = go,
                Rb = rb,
                N = d.N,
                LastPos = at,
                LastVel = rb.velocity,
                Radius = cap != null ? cap.radius : 0.9f,
                Speed = speed,
                Dir = Vector3.ProjectOnPlane(p.Go.transform.forward, Vector3.up).normalized
            });
            Log($"drop #{d.N}: bomb crate appeared after {Time.time - d.At:F2} s " +
                $"({(d.LocalRetry ? "local retry" : (d.ViaFusion ? "Fusion" : "local"))}), falling from {at} " +
                $"at {rb.velocity.magnitude:F0} m/s");
        }

        // ----------------------------------------------------------------- bombs

        private class Bomb
        {
            public GameObject Go;
            public Rigidbody Rb;
            public int N;
            public Vector3 LastPos;
            public Vector3 LastVel;
            public Vector3 Dir;
            public float Age;
            public float Radius;
            public float Speed;
        }

        /// <summary>
        /// A bomb crate requested but not seen yet. At is reset when the local retry is made.
        /// </summary>
        private class PendingDrop
        {
            public int N;
            public string Barcode;
            public float At;
            public bool ViaFusion, LocalRetry;
        }

        // One physics step of a falling bomb: false once it is gone (detonated, lost or timed out).
        private static bool UpdateBomb(Bomb b, float dt)
        {
            if (b.Go == null || !b.Go.activeInHierarchy)
            {
                // Despawned or destroyed by something else
                Log($"drop #{b.N}: bomb vanished before it landed (despawned or destroyed by something else)");
                return false;
            }
            b.Age += dt;

            var pos = b.Rb.position;
            var vel = b.Rb.velocity;

            if (b.Speed > 0f)
            {
                // A crate with a speed of its own should push itself forward: if it hasn't, push it.
                if (b.Age > 0.05f && b.Age < 0.2f && Vector3.ProjectOnPlane(vel, Vector3.up).magnitude < b.Speed * 0.5f)
                {
                    b.Rb.velocity = vel = b.Go.transform.forward * b.Speed + Vector3.up * vel.y;
                    Log($"drop #{b.N}: the crate's own push didn't happen: pushed it at {b.Speed} m/s");
                }
            }
            else if (vel.sqrMagnitude > 1f)
            {
                // The others face along their fall.
                b.Rb.MoveRotation(Quaternion.LookRotation(vel.normalized, Vector3.up));
            }

            // Checked before the impact test, so a lost or stuck-falling bomb is destroyed without
            // a blast.
            if (pos.y < OutOfWorldY || b.Age > BombTimeout)
            {
                Log($"drop #{b.N}: bomb {(pos.y < OutOfWorldY ? "fell out of the world" : $"still falling after {BombTimeout:F0} s")} at {pos}: removed, no explosion");
                UnityEngine.Object.Destroy(b.Go);
                return false;
            }

            // Contact, ground or airburst; a bomb that came to rest counts too.
            Vector3? hit = BombImpact(
                b.Go, b.LastPos, pos, vel,
                b.Radius, dt,
                NukeStrikeMod.AirburstHeight, out var how
            );
            // Resting counts after 1 s below 3 m/s. This catches a bomb that settled without any
            // impact test firing.
            if (!hit.HasValue && b.Age > 1f && vel.sqrMagnitude < 3f * 3f)
            {
                hit = pos;
                how = "came to rest";
            }
            // Updated every step, so the next cast covers the path from this position.
            b.LastPos = pos;
            b.LastVel = vel;
            if (!hit.HasValue) return true;

            // Unless it's an airburst, the blast goes on the ground under the hit when that is within 8 m.
            var burstAt = hit.Value;
            if (!how.StartsWith("airburst"))
            {
                // Contact and ground hits are moved down to the ground when it is less than 8 m
                // below. The search starts 4 m above the hit, so a hit just below a surface still
                // finds it.
                float g = Ground(b.Go, burstAt + Vector3.up * 4f);
                if (!float.IsNegativeInfinity(g) && burstAt.y - g < 8f) burstAt.y = g;
            }
            Log($"drop #{b.N}: bomb hit ({how}) at {hit.Value} after {b.Age:F2} s; blast at {burstAt}");
            // The bomb is destroyed before Detonate, so the blast crate never meets the bomb's
            // colliders.
            UnityEngine.Object.Destroy(b.Go);
            Log($"drop #{b.N}: bomb removed");
            Detonate(b.N, burstAt, b.Dir);
            return false;
        }

        // Where the bomb's sphere first touches a solid collider over this step's movement, or reaches the
        // ground, or comes within `airburst` metres above the ground (null: keep falling).
        private static Vector3? BombImpact(
            GameObject bomb, Vector3 last, Vector3 pos, Vector3 vel,
            float radius, float dt, float airburst, out string how)
        {
            how = null;
            Vector3 move = pos - last;
            float dist = move.magnitude;
            Vector3 dir = dist > 0.001f
                ? move / dist
                : vel.sqrMagnitude > 0.01f ? vel.normalized : Vector3.down;
            // The cast starts at last step's position and reaches past this step's move by one
            // more step of speed, plus 0.3 m. Example: at 40 m/s with a 0.02 s step, the move is
            // 0.8 m and lead = 0.8 + 0.8 + 0.3 = 1.9 m.
            float lead = dist + vel.magnitude * dt + 0.3f;

            Vector3? best = null;
            float bestDist = float.MaxValue;

            int n = Physics.SphereCastNonAlloc(last, radius, dir, Hits, lead, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                if (!Solid(h.collider, bomb)) continue;
                // A cast that starts inside a collider has no point: use the collider's closest point instead.
                Vector3 spot = h.distance == 0f && h.point == Vector3.zero ? h.collider.ClosestPoint(last) : h.point;
                if (h.distance < bestDist) { bestDist = h.distance; best = spot; }
            }
            if (best.HasValue)
            {
                how = "contact";
                return best;
            }

            // The ray starts 2 m above the higher of the two positions, so ground passed this step
            // is still found.
            float g = Ground(bomb, new Vector3(pos.x, Mathf.Max(last.y, pos.y) + 2f, pos.z));
            if (!float.IsNegativeInfinity(g))
            {
                // Touching ground means the bottom of the sphere is within 5 cm of it.
                if (pos.y - radius <= g + 0.05f)
                {
                    how = "ground check";
                    return new Vector3(pos.x, g, pos.z);
                }
                // An airburst height of 0 or less turns airbursts off.
                if (airburst > 0f && pos.y - g <= airburst)
                {
                    how = $"airburst {airburst:F0} m";
                    return pos;
                }
            }
            return null;
        }

        // A collider a bomb can detonate on: not a trigger, not the bomb itself, no rig, no bomb or bomber;
        // a collider with a Rigidbody only if that is kinematic or weighs at least 1000 kg.
        private static bool Solid(Collider c, GameObject bomb)
        {
            if (c == null || c.isTrigger || c.transform.IsChildOf(bomb.transform)) return false;
            if (c.GetComponentInParent<RigManager>() != null) return false;     // a player's rig is never a surface

            var crb = c.attachedRigidbody;
            if (crb == null) return true;
            string n = crb.gameObject.name;
            if (n.StartsWith("NukeStrikeBomb") || n.StartsWith("NukeStrikeFallingBomb") ||
                n.StartsWith("NukeBomber") || n.StartsWith("SpiritBomber")) return false;
            // A loose body only counts as a surface when it is kinematic or weighs at least 1000
            // kg.
            return crb.isKinematic || crb.mass >= 1000f;
        }

        private static float Ground(GameObject bomb, Vector3 from)
        {
            float y = float.NegativeInfinity;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, 6000f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                if (!Solid(h.collider, bomb)) continue;
                if (h.point.y > y) y = h.point.y;
            }
            return y;
        }

        private static void Detonate(int n, Vector3 at, Vector3 dir)
        {
            float radius = NukeStrikeMod.BlastRadius();
            // The pallet's blast crate by radius: Large under 52 m, Huge otherwise.
            string physicsCrate = radius < 52f ? BlastLarge : BlastHuge;

            var blast = new Blast { N = n, Barcode = physicsCrate, Pos = at, RequestedAt = Time.time };
            Blasts.Add(blast);
            blast.ViaFusion = Net.SpawnCrate(physicsCrate, at, Quaternion.identity, false);
            // true when a crate was requested either through Fusion or locally.
            bool local = blast.ViaFusion;
            // Local is only tried when Fusion did not take the request.
            if (!local) local = SpawnLocal(physicsCrate, at, Quaternion.identity, $"drop #{n} blast");
            if (!local) Blasts.Remove(blast);   // no pallet crate at all: the mod draws it itself

            // The mod's own blast runs either way.
            NukeStrikeMod.StartBomberBlast(at, dir, radius, local);
            Log($"drop #{n}: blast {physicsCrate.Substring(physicsCrate.LastIndexOf('.') + 1)} requested at {at} " +
                $"(R {radius} m, {(blast.ViaFusion ? "through Fusion" : (local ? "local" : "no crate: the mod draws it"))}); {Status()}");
        }

        // A blast crate appeared: match it to our own request within 5 m.
        private static void OnBlastSpawned(GameObject go)
        {
            var pos = go.transform.position;
            Blast b = null;
            foreach (var c in Blasts)
                if (c.Go == null && Vector3.Distance(c.Pos, pos) < 5f) { b = c; break; }
            if (b == null)
                return;                   // somebody else's blast
            b.Go = go;
            b.SeenAt = Time.time;
            Log($"drop #{b.N}: blast crate appeared at {pos} after {b.SeenAt - b.RequestedAt:F2} s " +
                $"({(b.LocalRetry ? "local retry" : (b.ViaFusion ? "Fusion" : "local"))}), active {go.activeInHierarchy}");
        }

        /// <summary>
        /// A blast crate requested; Go and SeenAt are set once it appears.
        /// </summary>
        private class Blast
        {
            public int N;
            public string Barcode;
            public Vector3 Pos;
            public float RequestedAt;
            public float SeenAt;
            public bool ViaFusion, LocalRetry;
            public GameObject Go;
        }

        private static readonly List<PendingDrop> PendingDrops = new List<PendingDrop>();
        private static readonly List<Blast> Blasts = new List<Blast>();
        private static readonly List<GameObject> OtherBombs = new List<GameObject>();

        // Crates that didn't arrive through Fusion in time are spawned locally once, then given up on;
        // finished blast crates and other players' bombs are forgotten.
        private static void UpdateDrops()
        {
            for (int i = PendingDrops.Count - 1; i >= 0; i--)
            {
                var pd = PendingDrops[i];
                if (Time.time - pd.At < SpawnWait) continue;
                // A Fusion crate that does not arrive in time gets one local retry with a fresh
                // 2.5 s wait, placed at the current bay. Local spawns, second misses, or no longer
                // flying cancel the drop.
                if (pd.ViaFusion && !pd.LocalRetry && _flying != null)
                {
                    pd.LocalRetry = true;
                    pd.At = Time.time;
                    Log($"drop #{pd.N}: bomb crate didn't arrive through Fusion in {SpawnWait} s: spawning it locally");
                    SpawnLocal(pd.Barcode, BayPoint(_flying), Quaternion.LookRotation(_flying.Go.transform.forward, Vector3.up),
                               $"drop #{pd.N} bomb");
                }
                else
                {
                    PendingDrops.RemoveAt(i);
                    Log($"drop #{pd.N}: bomb crate never appeared: drop cancelled");
                }
            }

            for (int i = Blasts.Count - 1; i >= 0; i--)
            {
                var b = Blasts[i];
                // SeenAt above 0 means the crate arrived. From then on the entry only waits for
                // the crate to be gone.
                if (b.SeenAt > 0f)
                {
                    if (b.Go == null || !b.Go.activeInHierarchy)
                    {
                        Blasts.RemoveAt(i);
                        Log($"drop #{b.N}: blast crate gone after {Time.time - b.SeenAt:F0} s (cleaned up)");
                    }
                }
                else if (Time.time - b.RequestedAt >= SpawnWait)
                {
                    // A Fusion blast that does not arrive gets one local retry at the same spot. A
                    // local one, or a second miss, is forgotten.
                    if (b.ViaFusion && !b.LocalRetry)
                    {
                        b.LocalRetry = true;
                        b.RequestedAt = Time.time;
                        Log($"drop #{b.N}: blast crate didn't arrive through Fusion in {SpawnWait} s: spawning it locally");
                        SpawnLocal(b.Barcode, b.Pos, Quaternion.identity, $"drop #{b.N} blast");
                    }
                    else
                    {
                        Blasts.RemoveAt(i);
                        Log($"drop #{b.N}: blast crate never appeared (is the pallet 1.3.2+ installed?)");
                    }
                }
            }

            OtherBombs.RemoveAll(g => g == null || !g.activeInHierarchy);
        }

        // Another player's bomb went off: remove the other players' bomb crates within 400 m of it.
        public static void RemoteBlast(Vector3 at)
        {
            // Only bombs of other players are removed; this player's own bombs are in Bombs.
            foreach (var g in OtherBombs)
                if (g != null && Vector3.Distance(g.transform.position, at) < 400f) UnityEngine.Object.Destroy(g);
            OtherBombs.RemoveAll(g => g == null);
        }
    }
}
