// Stand-in for Il2CppInterop (the runtime that wraps the game's IL2CPP objects) and the parts of
// Il2CppSystem the mod names. Every wrapper gets a made-up native pointer that leads back to it;
// value-type entries are copied into and out of the game's lists, as the real interop does.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(System.Threading.Interlocked.Add(ref _lastPointer, 16));
            Runtime.Il2CppObjectPool.Register(this);
        }

        public IntPtr Pointer { get; private set; }

        /// <summary>The native object is gone; here, once it has been destroyed.</summary>
        public bool WasCollected { get; protected internal set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>A copy with a pointer of its own, for value types that leave or enter a list.</summary>
        internal Il2CppObjectBase Copy()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = new IntPtr(System.Threading.Interlocked.Add(ref _lastPointer, 16));
            Runtime.Il2CppObjectPool.Register(copy);
            return copy;
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Leads from a native pointer back to its wrapper.</summary>
    public static class Il2CppObjectPool
    {
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Objects = new();

        internal static void Register(Il2CppObjectBase o)
        {
            lock (Objects) Objects[o.Pointer] = new WeakReference<Il2CppObjectBase>(o);
        }

        public static T Get<T>(IntPtr ptr) where T : Il2CppObjectBase
        {
            lock (Objects)
                return ptr != IntPtr.Zero && Objects.TryGetValue(ptr, out var weak) && weak.TryGetTarget(out var o) ? o as T : null;
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Turns a managed delegate into the game's delegate type of the same shape.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate =>
            (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.Items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A game struct that holds references: the interop wraps it as a class, and copies it.</summary>
    public class ValueType : Object
    {
        public ValueType() { }
    }

    public class Type : Object
    {
        public Type(System.Type type) { Underlying = type; }
        public System.Type Underlying { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>The game's List. Value-type entries go in and come out as copies.</summary>
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => In(_items[index]);
            set => _items[index] = In(value);
        }

        public void Add(T item) => _items.Add(In(item));

        private static T In(T item) => item is ValueType v ? (T)(object)v.Copy() : item;

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
