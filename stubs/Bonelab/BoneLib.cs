// Stand-in for BoneLib, the BONELAB modding library: the player over the rig that a level load makes,
// level events, crate spawning, BoneMenu pages the host can click, and notifications printed as
// "[notification] Title: Message".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        internal static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
        internal static void Forget() { OnLevelLoaded = null; OnLevelUnloaded = null; }
    }

    public static class Player
    {
        private static RigManager _rig;
        private static Transform _head;
        private static Hand _left, _right;

        internal static void Set(RigManager rig, Transform head, Hand left, Hand right)
        {
            _rig = rig; _head = head; _left = left; _right = right;
        }

        public static RigManager RigManager => _rig ? _rig : null;
        public static Transform Head => _head ? _head : null;
        public static Hand LeftHand => _left ? _left : null;
        public static Hand RightHand => _right ? _right : null;
        public static BaseController LeftController => LeftHand ? LeftHand.GetComponent<BaseController>() : null;
        public static BaseController RightController => RightHand ? RightHand.GetComponent<BaseController>() : null;
        public static bool ControllersExist => LeftController && RightController;

        // the host's hands never hold anything
        public static GameObject GetObjectInHand(Hand hand) => null;
    }

    public static class HelperMethods
    {
        /// <summary>
        /// Unlike BoneLib, this stub ignores scale, ignorePolicy and despawnAction. The crate is
        /// spawned unscaled, and spawnAction runs at once, before this call returns, and only when
        /// the warehouse gives an object.
        /// </summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
                                      Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
        {
            var go = AssetWarehouse.Instance.Spawn(barcode, position, rotation);
            if (go != null) spawnAction?.Invoke(go);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; internal set; }
        public Color ElementColor { get; internal set; }

        // the player clicks it, or sets its value (from text)
        internal abstract void Use(string value);
    }

    public class FunctionElement : Element
    {
        internal Action Callback;
        internal override void Use(string value) => Callback?.Invoke();
    }

    public class BoolElement : Element
    {
        public bool Value { get; private set; }
        internal Action<bool> Callback;
        internal BoolElement(bool value) { Value = value; }
        internal override void Use(string value)
        {
            Value = value == null ? !Value : value is "on" or "true" or "1";
            Callback?.Invoke(Value);
        }
    }

    public class EnumElement : Element
    {
        public Enum Value { get; private set; }
        internal Action<Enum> Callback;
        internal EnumElement(Enum value) { Value = value; }
        internal override void Use(string value)
        {
            Type t = Value.GetType();
            var names = Enum.GetNames(t);
            int i = Array.IndexOf(names, Value.ToString());
            if (value == null) i = (i + 1) % names.Length;   // a click: the next value
            else
            {
                string want = value.Replace(" ", "");
                i = int.TryParse(want, out int n) ? n : Array.FindIndex(names, x => string.Equals(x, want, StringComparison.OrdinalIgnoreCase));
                if (i < 0 || i >= names.Length) throw new ArgumentException($"{ElementName}: no value {value} (one of {string.Join(", ", names)})");
            }
            Value = (Enum)Enum.Parse(t, names[i]);
            Callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        internal Action<float> Callback;
        internal FloatElement(float value, float increment, float min, float max) { Value = value; Increment = increment; MinValue = min; MaxValue = max; }
        internal override void Use(string value)
        {
            float v = value == null ? Value + Increment : float.Parse(value, CultureInfo.InvariantCulture);
            Value = Mathf.Clamp(v, MinValue, MaxValue);
            Callback?.Invoke(Value);
        }
    }

    public class Page
    {
        public static Page Root { get; internal set; } = new Page("BoneMenu", Color.white);

        public string Name { get; }
        public Color Color { get; }
        public readonly List<Element> Elements = new List<Element>();
        public readonly List<Page> Pages = new List<Page>();

        internal Page(string name, Color color) { Name = name; Color = color; }

        /// <summary>
        /// The maxElements and createLink arguments are ignored here. The new page is only added
        /// under this one and is reachable through AllElements.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name, color);
            Pages.Add(p);
            return p;
        }

        private T Add<T>(T e, string name, Color color) where T : Element
        {
            e.ElementName = name;
            e.ElementColor = color;
            Elements.Add(e);
            return e;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement { Callback = callback }, name, color);
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(startValue) { Callback = callback }, name, color);
        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(new EnumElement(startValue) { Callback = callback }, name, color);
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(startingValue, increment, minValue, maxValue) { Callback = callback }, name, color);

        // every element on this page and the pages under it
        public IEnumerable<Element> AllElements() => Elements.Concat(Pages.SelectMany(p => p.AllElements()));
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        // every notification shown since the start
        public static readonly List<Notification> Sent = new List<Notification>();

        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            MelonLogger.Print($"[notification] {notification.Title}: {notification.Message}");
        }
    }
}
