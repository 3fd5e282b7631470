// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects and arrays for managed mods.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) => this.items = items;

        public int Length => items.Length;

        public T this[int index] => items[index];

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }
}
