// Stand-in for the RNSReloaded framework's game structs (RNSReloaded.Interfaces.Structs): a game
// value, instances with their variables, scripts, the room and its layers, all in native memory so
// that the pointers the mod keeps stay valid. No registry serves the real package.
using System.Globalization;
using System.Runtime.InteropServices;

namespace RNSReloaded.Interfaces.Structs;

/// <summary>
/// A game value: a number, a string (an interned handle, so equal strings are equal values), an
/// array in native memory or an instance.
/// </summary>
public unsafe struct RValue : IEquatable<RValue>
{
    private enum RValueKind { Undefined, Real, String, Array, Object }

    private static readonly List<string> strings = new();
    private static readonly Dictionary<string, int> stringHandles = new();

    private RValueKind kind;
    private double real;
    private nint pointer;
    private int length;

    public RValue(double value)
    {
        kind = RValueKind.Real;
        real = value;
    }

    public RValue(string text)
    {
        if (!stringHandles.TryGetValue(text, out int handle))
        {
            stringHandles[text] = handle = strings.Count;
            strings.Add(text);
        }
        kind = RValueKind.String;
        pointer = handle;
    }

    public RValue(RValue[] items)
    {
        kind = RValueKind.Array;
        length = items.Length;
        pointer = (nint)NativeMemory.Alloc((nuint)(length * sizeof(RValue)));
        items.CopyTo(new Span<RValue>((void*)pointer, length));
    }

    public static implicit operator RValue(double value) => new(value);
    public static implicit operator RValue(CInstance* instance) => new() { kind = RValueKind.Object, pointer = (nint)instance };
    public static explicit operator double(RValue value) => value.real;
    public static explicit operator int(RValue value) => (int)value.real;
    public static explicit operator bool(RValue value) => value.real != 0;

    public CInstance* Object => (CInstance*)pointer;
    /// <summary>An element of an array.</summary>
    public RValue* this[int index] => (RValue*)pointer + index;
    /// <summary>A variable of an instance; null when it has none of that name.</summary>
    public RValue* this[string name] => Object->Find(name);

    /// <summary>
    /// The number as an int; the fallback when there is no number or it is 0, which is what a
    /// missing value reads as.
    /// </summary>
    public int ToInt(int fallback = 0) => kind == RValueKind.Real && real != 0 ? (int)real : fallback;

    public IEnumerable<RValue> IterateArray() => new Span<RValue>((void*)pointer, length).ToArray();

    public override string ToString() => kind switch
    {
        RValueKind.Real => real.ToString("G15", CultureInfo.InvariantCulture),
        RValueKind.String => strings[(int)pointer],
        RValueKind.Array => "[" + string.Join(", ", IterateArray()) + "]",
        RValueKind.Object => "instance",
        _ => "undefined",
    };

    public bool Equals(RValue other) => kind == other.kind && real == other.real && pointer == other.pointer;
    public override bool Equals(object obj) => obj is RValue other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(kind, real, pointer);
}

/// <summary>An instance of the game; its variables live in native memory, one slot each.</summary>
public unsafe struct CInstance
{
    private static readonly List<Dictionary<string, nint>> variables = new();
    private int id;

    public static CInstance* Create()
    {
        var instance = (CInstance*)NativeMemory.Alloc((nuint)sizeof(CInstance));
        instance->id = variables.Count;
        variables.Add(new());
        return instance;
    }

    public IEnumerable<string> Keys => variables[id].Keys;

    public RValue* Find(string name) => variables[id].TryGetValue(name, out nint slot) ? (RValue*)slot : null;

    public RValue* Set(string name, RValue value)
    {
        RValue* slot = Find(name);
        if (slot == null)
        {
            slot = (RValue*)NativeMemory.Alloc((nuint)sizeof(RValue));
            variables[id][name] = (nint)slot;
        }
        *slot = value;
        return slot;
    }
}

public unsafe struct CScript
{
    public CCode* Functions;
}

public unsafe struct CCode
{
    public sbyte* Name;
}

public unsafe struct CRoom
{
    public CLayer** LayerItems;
    public int LayerCount;
    public PointerList<CLayer> Layers => new(LayerItems, LayerCount);
}

public unsafe struct CLayer
{
    public sbyte* Name;
    public CInstance** Instances;
    public int InstanceCount;
    public string GetName() => Marshal.PtrToStringAnsi((IntPtr)Name);
    public PointerList<CInstance> GetInstances() => new(Instances, InstanceCount);
}

/// <summary>A native array of pointers that foreach walks.</summary>
public unsafe readonly struct PointerList<T>(T** items, int count) where T : unmanaged
{
    public Enumerator GetEnumerator() => new(items, count);

    public struct Enumerator(T** items, int count)
    {
        private int index = -1;
        public T* Current => items[index];
        public bool MoveNext() => ++index < count;
    }
}
