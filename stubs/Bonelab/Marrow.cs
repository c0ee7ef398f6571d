// Stand-in for the game's own code (Il2CppSLZ.Marrow and its parts): the player rig with its health,
// controllers whose state the host sets, seats, NPC brains, entities, the pool and the asset warehouse.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Health health;

        // moves the rig's feet there
        public bool Teleport(Vector3 feetDestinationWorld, bool zeroVelocity)
        {
            transform.position = feetDestinationWorld;
            if (zeroVelocity)
                foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) rb.velocity = Vector3.zero;
            return true;
        }
    }

    public class PhysicsRig : MonoBehaviour { }

    public class Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;
    }

    public class Player_Health : Health
    {
        public void TAKEDAMAGE(float damage) { curr_Health = Math.Max(0f, curr_Health - damage); }
    }

    public class Hand : MonoBehaviour { }

    // The buttons, stick, trigger and grip are set by the host; ...Down is true on the first frame a button is held.
    public class BaseController : MonoBehaviour
    {
        private readonly Dictionary<string, int> _heldFrom = new Dictionary<string, int>();
        private Vector2 _stick;
        private float _trigger, _grip;

        // the host: "thumb", "a" or "b" held (from the next frame) or let go
        public void SetButton(string button, bool held)
        {
            if (!held) _heldFrom.Remove(button);
            else if (!_heldFrom.ContainsKey(button)) _heldFrom[button] = Time.frameCount + 1;
        }
        public void SetThumbStickAxis(Vector2 axis) { _stick = axis; }
        public void SetTrigger(float value) { _trigger = value; }
        public void SetGripForce(float value) { _grip = value; }

        private bool Held(string b) => _heldFrom.TryGetValue(b, out int f) && f <= Time.frameCount;
        private bool Down(string b) => _heldFrom.TryGetValue(b, out int f) && f == Time.frameCount;

        public bool GetThumbStick() => Held("thumb");
        public bool GetThumbStickDown() => Down("thumb");
        public bool GetAButtonDown() => Down("a");
        public bool GetBButton() => Held("b");
        public bool GetBButtonDown() => Down("b");
        public Vector2 GetThumbStickAxis() => _stick;
        public float GetPrimaryInteractionButtonAxis() => _trigger;
        public float GetGripForce() => _grip;
        /// <summary>
        /// The body is empty here, so no vibration is sent, unlike the game's controller.
        /// </summary>
        public void HapticAction(float secondsFromNow, float duration, float frequency, float amplitude) { }
    }

    // Seats the rig by parenting it to the seat.
    public class Seat : MonoBehaviour
    {
        public enum AxisAssignment { None }

        public Rigidbody seatRb;
        public Transform footLf, footRt;
        public Vector3 minSeatBounds, maxSeatBounds;
        public Vector4 spineRom;
        public AxisAssignment primaryUpDown, primaryLeftRight, secondaryUpDown, secondaryLeftRight;
        public bool blockUnseatAction;

        public RigManager rigManager { get; private set; }
        public Vector3 buttTargetInWorld => transform.position;

        public bool TeleportRigToSeat(RigManager rig) => rig.Teleport(buttTargetInWorld, true);

        public void IngressRig(RigManager rig)
        {
            rig.transform.SetParent(transform, false);
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.identity;
            rigManager = rig;
        }

        public void EgressRig(bool temporary)
        {
            if (rigManager) rigManager.transform.SetParent(null, true);
            rigManager = null;
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public float health = 1000f;
        public bool isDead;
        public Il2CppRootMotion.Dynamics.PuppetMaster puppetMaster;

        public void DealDamage(float damage)
        {
            health = Math.Max(0f, health - damage);
            if (health <= 0f) isDead = true;
        }
    }
}

namespace Il2CppRootMotion.Dynamics
{
    public class PuppetMaster : MonoBehaviour
    {
        public void Kill()
        {
            var brain = GetComponent<Il2CppSLZ.Marrow.AI.AIBrain>();
            if (brain) brain.isDead = true;
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }

    public class MarrowBody : MonoBehaviour
    {
        public MarrowEntity Entity => GetComponentInParent<MarrowEntity>();
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None = 0, Blunt = 2 }

    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin, direction, normal;
        public bool backFacing;
        public Collider collider;
        public object proxy;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public string Barcode { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public Warehouse.SpawnableCrate SpawnableCrate { get; internal set; }
        public float SpawnedAt { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnEvent() { SpawnedAt = Time.time; }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
    }

    public class SpawnableCrate
    {
        public Barcode Barcode { get; internal set; }
    }

    // The crates of the installed pallets, each a way to build its object.
    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; } = new AssetWarehouse();
        internal readonly Dictionary<string, Func<GameObject>> Crates = new Dictionary<string, Func<GameObject>>();

        public bool HasCrate(Barcode barcode) => Crates.ContainsKey(barcode.ID);

        // A barcode, or the last part of one; anything else is a crate of the level or of another mod: a blank
        // object named like it.
        internal string Resolve(string name)
        {
            string barcode = Crates.Keys.FirstOrDefault(b => b == name || b.EndsWith("." + name));
            if (barcode != null) return barcode;
            Crates[name] = () => new GameObject(name);
            return name;
        }

        // The pool: the crate's object at its place, then OnSpawnEvent. Null when no pallet has the crate.
        internal GameObject Spawn(string barcode, Vector3 position, Quaternion rotation)
        {
            if (!Crates.TryGetValue(barcode, out var build)) return null;
            var go = build();
            go.transform.position = position;
            go.transform.rotation = rotation;
            var poolee = go.GetComponent<Poolee>() ?? go.AddComponent<Poolee>();
            poolee.SpawnableCrate = new SpawnableCrate { Barcode = new Barcode(barcode) };
            poolee.OnSpawnEvent();
            return go;
        }
    }
}
