// Stand-in for Il2CppInterop.Runtime, the bridge to the game's native IL2CPP runtime. Here the
// engine's objects are plain .NET objects, so a type is its own IL2CPP type and a cast is a cast.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type From(Type type) => type;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
