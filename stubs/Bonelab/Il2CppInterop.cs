// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects: here they are plain .NET objects.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppCasts
    {
        public static T TryCast<T>(this object obj) where T : class => obj as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}
