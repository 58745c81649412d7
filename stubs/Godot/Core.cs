// This library (assembly GodotSharp, namespaces Godot and Godot.Collections) is a plain stand-in
// for the Godot engine's C# API, GodotSharp 4.4. It holds only the types and members the game
// uses, with GodotSharp's names and signatures, and plain behaviour: a node tree with a frame
// loop, real math, input state, a small physics, files under user://. Nothing is drawn.
// This file: objects, nodes, the scene tree and its frame loop, GD/Time/OS, variants, collections.
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot.Collections;

[assembly: InternalsVisibleTo("GodotHost")]

namespace Godot;

/// <summary>Result codes of engine calls.</summary>
public enum Error : long
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5,
    OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10,
    FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15,
    FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20,
    QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26,
    ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
    AlreadyExists = 32, DoesNotExist = 33, MethodNotFound = 37, ParseError = 43, Busy = 44, Bug = 47,
}

/// <summary>Editor hint for exported members (only the editor reads it).</summary>
public enum PropertyHint : long { None = 0, Range = 1, Enum = 2, ExpEasing = 4, Link = 5, Flags = 6, File = 13, Dir = 14, MultilineText = 18 }

/// <summary>Marks a member as set from outside (the editor; here the host's Name=Value arguments).</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { Hint = hint; HintString = hintString; }
    public PropertyHint Hint { get; }
    public string HintString { get; }
}

/// <summary>Base of every engine object: deferred calls, signals by name, lifetime.</summary>
public class GodotObject : IDisposable
{
    private static long _nextId;
    private readonly ulong _instanceId = (ulong)Interlocked.Increment(ref _nextId);
    internal bool IsFreed;

    /// <summary>Signal names of this class (Godot nests one such class in every class with signals).</summary>
    public class SignalName { }

    /// <summary>Method names of this class (here only the base of the nested classes).</summary>
    public class MethodName { }

    public ulong GetInstanceId() => _instanceId;

    /// <summary>False for null and for objects already freed.</summary>
    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.IsFreed;

    /// <summary>Calls the named method (C# name, or Godot's snake_case name) after the current frame's processing.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        string name = method.ToString();
        Variant[] copy = args ?? System.Array.Empty<Variant>();
        SceneTree.EnqueueDeferred(() =>
        {
            if (IsInstanceValid(this)) Invoke(name, copy);
        });
        return default;
    }

    /// <summary>Raises the named signal: the class's C# events fire through <see cref="RaiseSignal"/>.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        RaiseSignal(signal.ToString(), args ?? System.Array.Empty<Variant>());
        return Error.Ok;
    }

    /// <summary>Invokes the C# events that belong to <paramref name="signal"/>; classes with events override it.</summary>
    protected virtual void RaiseSignal(string signal, Variant[] args) { }

    /// <summary>Engine notifications (enter tree, ready, exit tree, predelete).</summary>
    public virtual void _Notification(int what) { }

    /// <summary>Destroys the object at once.</summary>
    public void Free() => FreeNow();

    internal virtual void FreeNow()
    {
        if (IsFreed) return;
        _Notification(Node.NotificationPredelete);
        IsFreed = true;
    }

    public void Dispose() => GC.SuppressFinalize(this);

    private Variant Invoke(string name, Variant[] args)
    {
        string plain = name.Replace("_", "");
        MethodInfo method = GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.GetParameters().Length == args.Length)
            .OrderBy(m => m.Name == name ? 0 : 1)
            .FirstOrDefault(m => m.Name == name || string.Equals(m.Name, plain, StringComparison.OrdinalIgnoreCase));
        if (method == null)
        {
            GD.PushError($"Method '{name}' not found on {GetType().Name}.");
            return default;
        }
        ParameterInfo[] ps = method.GetParameters();
        object[] values = new object[args.Length];
        for (int i = 0; i < args.Length; i++) values[i] = args[i].ConvertTo(ps[i].ParameterType);
        object result = method.Invoke(method.IsStatic ? null : this, values);
        return Variant.From(result);
    }
}

/// <summary>Reference-counted object (here an ordinary garbage-collected object).</summary>
public class RefCounted : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
    public new class MethodName : GodotObject.MethodName { }
}

/// <summary>Data object that can be shared and duplicated.</summary>
public class Resource : RefCounted
{
    public new class SignalName : RefCounted.SignalName { }

    public string ResourceName { get; set; } = "";

    /// <summary>A copy of this resource: public fields and settable properties copied; with
    /// <paramref name="subresources"/> resource-valued members are duplicated too.</summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.IsFreed = false;
        if (subresources)
        {
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(this) is Resource r) f.SetValue(copy, r.Duplicate(true));
        }
        return copy;
    }
}

/// <summary>A saved scene (only imported assets would give one; none ship, so none is ever loaded).</summary>
public class PackedScene : Resource
{
    public enum GenEditState : long { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    /// <summary>A new copy of the scene's nodes: null, as a scene of the stand-in holds none.</summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => null;
}

/// <summary>Interned string used for names (nodes, signals, actions, methods).</summary>
public sealed class StringName : IDisposable, IEquatable<StringName>
{
    private readonly string _value;

    public StringName() { _value = ""; }
    public StringName(string name) { _value = name ?? ""; }

    public bool IsEmpty => _value.Length == 0;

    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);

    public static bool operator ==(StringName left, StringName right) =>
        ReferenceEquals(left, right) || (left is not null && right is not null && left._value == right._value);

    public static bool operator !=(StringName left, StringName right) => !(left == right);

    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName other ? Equals(other) : obj is string s && s == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
    public void Dispose() { }
}

/// <summary>Path to a node: names separated by '/', ".." for the parent, a leading '/' from the root.</summary>
public sealed class NodePath : IDisposable, IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() { _path = ""; }
    public NodePath(string path) { _path = path ?? ""; }

    internal bool IsAbsolute() => _path.StartsWith('/');
    public bool IsEmpty => _path.Length == 0;

    internal string[] Names => _path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
    public static implicit operator string(NodePath from) => from?._path;

    public bool Equals(NodePath other) => other is not null && other._path == _path;
    public override bool Equals(object obj) => obj is NodePath other && Equals(other);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
    public void Dispose() { }
}

/// <summary>Resource id of an engine object (the physics uses it to exclude bodies from queries).</summary>
public readonly struct Rid : IEquatable<Rid>
{
    public Rid(ulong id) { Id = id; }

    public ulong Id { get; }

    public static bool operator ==(Rid left, Rid right) => left.Id == right.Id;
    public static bool operator !=(Rid left, Rid right) => left.Id != right.Id;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object obj) => obj is Rid other && Equals(other);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"RID({Id})";
}

/// <summary>A value of any engine type: number, text, vector, colour, object …</summary>
public readonly struct Variant : IDisposable, IEquatable<Variant>
{
    private readonly object _obj;

    private Variant(object obj) { _obj = obj; }

    /// <summary>The held value (numbers as long or double).</summary>
    public object Obj => _obj;

    /// <summary>Wraps any value; integers become long and floats double, as in the engine.</summary>
    public static Variant From<T>(T from) => CreateFrom(from);

    internal static Variant CreateFrom(object value) => value switch
    {
        null => default,
        Variant v => v,
        int i => new Variant((long)i),
        uint u => new Variant((long)u),
        short s => new Variant((long)s),
        byte b => new Variant((long)b),
        ulong ul => new Variant((long)ul),
        float f => new Variant((double)f),
        Enum e => new Variant(Convert.ToInt64(e, CultureInfo.InvariantCulture)),
        _ => new Variant(value),
    };

    /// <summary>The value converted to <typeparamref name="T"/>.</summary>
    public T As<T>() => (T)ConvertTo(typeof(T));

    internal object ConvertTo(System.Type target)
    {
        if (target == typeof(Variant)) return this;
        if (_obj == null) return target.IsValueType ? Activator.CreateInstance(target) : null;
        if (target.IsInstanceOfType(_obj)) return _obj;
        if (target == typeof(string)) return ToString();
        if (target == typeof(StringName)) return new StringName(ToString());
        if (target == typeof(NodePath)) return new NodePath(ToString());
        if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(_obj, CultureInfo.InvariantCulture));
        if (_obj is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            return Convert.ChangeType(_obj, target, CultureInfo.InvariantCulture);
        throw new InvalidCastException($"Cannot convert a Variant holding {_obj.GetType().Name} to {target.Name}.");
    }

    public StringName AsStringName() => As<StringName>();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(uint from) => new((long)from);
    public static implicit operator Variant(ulong from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Rid from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);

    public static explicit operator bool(Variant from) => from.As<bool>();
    public static explicit operator int(Variant from) => from.As<int>();
    public static explicit operator long(Variant from) => from.As<long>();
    public static explicit operator float(Variant from) => from.As<float>();
    public static explicit operator double(Variant from) => from.As<double>();
    public static explicit operator string(Variant from) => from.ToString();
    public static explicit operator Vector3(Variant from) => from.As<Vector3>();

    public bool Equals(Variant other) => Equals(_obj, other._obj);
    public override bool Equals(object obj) => obj is Variant other && Equals(other);
    public override int GetHashCode() => _obj?.GetHashCode() ?? 0;
    public static bool operator ==(Variant left, Variant right) => left.Equals(right);
    public static bool operator !=(Variant left, Variant right) => !left.Equals(right);

    /// <summary>The value as text (booleans as true/false, numbers in invariant culture).</summary>
    public override string ToString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString(),
    };

    public void Dispose() { }
}

/// <summary>Node in the scene tree: children, names, processing callbacks, deferred freeing.</summary>
public class Node : GodotObject
{
    public const int NotificationPredelete = 1;
    public const int NotificationEnterTree = 10;
    public const int NotificationExitTree = 11;
    public const int NotificationReady = 13;

    private static long _autoNameCounter;
    private readonly List<Node> _children = new();
    private StringName _name = "";
    private Node _parent;
    private bool _readyDone;

    /// <summary>Where an added child goes among the internal children (the stand-in keeps one list).</summary>
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready";
    }

    public new class MethodName : GodotObject.MethodName { }

    /// <summary>The node's name, unique among its siblings.</summary>
    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? "";
            if (_parent != null) _parent.MakeNameUnique(this);
        }
    }

    /// <summary>The node that owns this one in a saved scene.</summary>
    public Node Owner { get; set; }

    internal SceneTree Tree { get; private set; }
    internal bool ProcessEnabled { get; private set; } = true;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Adds a child; when this node is in the tree the child enters it and gets _Ready
    /// (its own children first).</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node == this) { GD.PushError("AddChild: invalid child."); return; }
        if (node._parent != null) { GD.PushError($"AddChild: '{node.Name}' already has a parent '{node._parent.Name}'."); return; }
        if (node.IsFreed) { GD.PushError("AddChild: the child was freed."); return; }
        if (node._name.IsEmpty)
            node._name = forceReadableName ? node.GetType().Name : $"@{node.GetType().Name}@{Interlocked.Increment(ref _autoNameCounter)}";
        node._parent = this;
        if (@internal == InternalMode.Front) _children.Insert(0, node); else _children.Add(node);
        MakeNameUnique(node);
        if (Tree != null)
        {
            node.PropagateEnterTree(Tree);
            node.PropagateReady();
        }
    }

    /// <summary>Detaches a child; it leaves the tree (children first) but is not freed.</summary>
    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError("RemoveChild: not a child of this node."); return; }
        _children.Remove(node);
        node._parent = null;
        if (Tree != null) node.PropagateExitTree();
    }

    public Node GetParent() => _parent;
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        return idx >= 0 && idx < _children.Count ? _children[idx] : null;
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public SceneTree GetTree() => Tree;
    public bool IsInsideTree() => Tree != null;

    /// <summary>The nearest viewport up the tree (this node itself when it is one).</summary>
    public Viewport GetViewport()
    {
        for (Node n = this; n != null; n = n._parent)
            if (n is Viewport vp) return vp;
        return null;
    }

    public Node GetNodeOrNull(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        Node current = this;
        if (path.IsAbsolute())
        {
            current = this;
            while (current._parent != null) current = current._parent;
            string[] abs = path.Names;
            if (abs.Length == 0 || abs[0] != current.Name.ToString()) return null;
            return current.Walk(abs.Skip(1));
        }
        return current.Walk(path.Names);
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    /// <summary>The path from this node to <paramref name="node"/> ("..", names).</summary>
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        var mine = new List<Node>();
        for (Node n = this; n != null; n = n._parent) mine.Add(n);
        var theirs = new List<Node>();
        Node common = null;
        for (Node n = node; n != null; n = n._parent)
        {
            if (mine.Contains(n)) { common = n; break; }
            theirs.Add(n);
        }
        if (common == null) throw new InvalidOperationException("GetPathTo: the nodes are not in the same tree.");
        var parts = new List<string>();
        for (Node n = this; n != common; n = n._parent) parts.Add("..");
        for (int i = theirs.Count - 1; i >= 0; i--) parts.Add(theirs[i].Name.ToString());
        return new NodePath(parts.Count == 0 ? "." : string.Join("/", parts));
    }

    /// <summary>First descendant whose name matches the wildcard pattern (* and ?).</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (Node c in _children)
            if (NameMatches(c, pattern, owned)) return c;
        if (!recursive) return null;
        foreach (Node c in _children)
        {
            Node found = c.FindChild(pattern, true, owned);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>All descendants matching the name pattern and (when given) the class name or a base class name.</summary>
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Array<Node>();
        foreach (Node c in _children)
        {
            if (NameMatches(c, pattern, owned) && (string.IsNullOrEmpty(type) || IsOfClass(c, type))) found.Add(c);
            if (recursive)
                foreach (Node d in c.FindChildren(pattern, type, true, owned)) found.Add(d);
        }
        return found;
    }

    /// <summary>Frees the node (with its children) at the end of the current frame.</summary>
    public void QueueFree() => SceneTree.EnqueueFree(this);

    public bool IsQueuedForDeletion() => SceneTree.IsQueuedForDeletion(this);

    /// <summary>Turns the _Process calls on or off.</summary>
    public void SetProcess(bool enable) => ProcessEnabled = enable;

    internal override void FreeNow()
    {
        if (IsFreed) return;
        _parent?.RemoveChild(this);
        foreach (Node c in _children.ToList()) c.FreeNow();
        base.FreeNow();
    }

    /// <summary>Hook for stand-in classes that register with their world when entering the tree.</summary>
    internal virtual void OnEnterTreeInternal() { }

    internal virtual void OnExitTreeInternal() { }

    /// <summary>This node and its descendants, parents before children.</summary>
    internal void CollectTreeOrder(List<Node> into)
    {
        into.Add(this);
        foreach (Node c in _children) c.CollectTreeOrder(into);
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        Tree = tree;
        OnEnterTreeInternal();
        _EnterTree();
        _Notification(NotificationEnterTree);
        foreach (Node c in _children.ToList())
            if (c._parent == this && c.Tree == null) c.PropagateEnterTree(tree);
    }

    private void PropagateReady()
    {
        foreach (Node c in _children.ToList())
            if (c._parent == this && c.Tree != null) c.PropagateReady();
        if (_readyDone || Tree == null) return;
        _readyDone = true;
        _Ready();
        _Notification(NotificationReady);
        EmitSignal(SignalName.Ready);
    }

    private void PropagateExitTree()
    {
        foreach (Node c in _children.ToList()) c.PropagateExitTree();
        _ExitTree();
        _Notification(NotificationExitTree);
        OnExitTreeInternal();
        Tree = null;
    }

    internal void AttachAsRoot(SceneTree tree)
    {
        if (_name.IsEmpty) _name = "root";
        PropagateEnterTree(tree);
        PropagateReady();
    }

    private void MakeNameUnique(Node child)
    {
        string baseName = child._name.ToString();
        if (!_children.Any(c => c != child && c._name == child._name)) return;
        string stem = baseName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        int n = stem.Length < baseName.Length ? int.Parse(baseName[stem.Length..], CultureInfo.InvariantCulture) : 1;
        string candidate;
        do { n++; candidate = stem + n.ToString(CultureInfo.InvariantCulture); }
        while (_children.Any(c => c != child && c._name.ToString() == candidate));
        child._name = candidate;
    }

    private Node Walk(IEnumerable<string> names)
    {
        Node current = this;
        foreach (string part in names)
        {
            if (part == ".") continue;
            current = part == ".." ? current._parent : current._children.FirstOrDefault(c => c._name.ToString() == part);
            if (current == null) return null;
        }
        return current;
    }

    private static bool NameMatches(Node node, string pattern, bool owned) =>
        (!owned || node.Owner != null) && Wildcard(node.Name.ToString(), pattern ?? "*");

    private static bool IsOfClass(Node node, string type)
    {
        for (System.Type t = node.GetType(); t != null; t = t.BaseType)
            if (t.Name == type) return true;
        return false;
    }

    /// <summary>Case-sensitive match with '*' (any run) and '?' (one character).</summary>
    internal static bool Wildcard(string text, string pattern)
    {
        int t = 0, p = 0, star = -1, mark = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t])) { t++; p++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = t; }
            else if (star >= 0) { p = star + 1; t = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}

/// <summary>Base of main loops (the scene tree is the only one here).</summary>
public class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

/// <summary>One-shot timer made by <see cref="SceneTree.CreateTimer"/>; fires Timeout once.</summary>
public class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    /// <summary>Seconds until Timeout fires.</summary>
    public double TimeLeft { get; set; }

    internal bool ProcessAlways { get; init; }
    internal bool ProcessInPhysics { get; init; }

    public event Action Timeout;

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.Timeout.ToString()) Timeout?.Invoke();
    }
}

/// <summary>The scene tree: a root window and the frame loop that drives every node in it.</summary>
public class SceneTree : MainLoop
{
    private static readonly object QueueLock = new();
    private static List<Action> _deferred = new();
    private static readonly List<Node> DeleteQueue = new();
    private static readonly HashSet<Node> DeleteSet = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Creates a tree whose root window (1280x720) is already inside it.</summary>
    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.AttachAsRoot(this);
    }

    public Window Root { get; }

    /// <summary>The synchronization context of the loop's thread: continuations posted to it run between frames.</summary>
    public SynchronizationContext SynchronizationContext => Context;

    internal FrameSynchronizationContext Context { get; } = new();

    /// <summary>Seconds of the current physics step (what MoveAndSlide moves by).</summary>
    internal static double PhysicsStep { get; private set; } = 1.0 / 60.0;

    private ulong _frameCount;
    private bool _quitting;
    private int _exitCode;

    /// <summary>A one-shot timer counted down by the frame loop.</summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, ProcessInPhysics = processInPhysics };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>Asks the loop to stop after this frame and the program to exit with <paramref name="exitCode"/>.</summary>
    public void Quit(int exitCode = 0)
    {
        _quitting = true;
        _exitCode = exitCode;
    }

    /// <summary>Runs frames in real time (<paramref name="framesPerSecond"/> a second) on the calling thread,
    /// with the tree's synchronization context installed, until <see cref="Quit"/>; returns the exit code.</summary>
    public int Run(double framesPerSecond = 60)
    {
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(Context);
        try
        {
            double frameSeconds = 1.0 / framesPerSecond;
            double last = _clock.Elapsed.TotalSeconds;
            double next = last;
            while (!_quitting)
            {
                double now = _clock.Elapsed.TotalSeconds;
                RunFrame(Math.Min(now - last, 0.25), frameSeconds);
                last = now;
                next += frameSeconds;
                if (next < _clock.Elapsed.TotalSeconds) next = _clock.Elapsed.TotalSeconds;
                // Between frames: run continuations as they are posted until the next frame is due.
                while (!_quitting)
                {
                    Context.RunPending();
                    double wait = next - _clock.Elapsed.TotalSeconds;
                    if (wait <= 0) break;
                    Context.WaitForWork(TimeSpan.FromSeconds(wait));
                }
            }
            Context.RunPending();
            return _exitCode;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>Runs one frame: posted continuations, queued input (_Input, then _UnhandledInput),
    /// _PhysicsProcess and _Process on every node in tree order, timers, deferred calls, frees.</summary>
    public void RunFrame(double delta, double physicsDelta = -1)
    {
        if (physicsDelta < 0) physicsDelta = delta;
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(Context);
        try
        {
            Context.RunPending();
            _frameCount++;
            Input.BeginFrame(_frameCount);

            foreach (InputEvent ev in Input.TakeQueuedEvents())
                DeliverInput(ev);

            List<Node> order = TreeOrder();
            PhysicsStep = physicsDelta;
            foreach (Node n in order)
                if (Alive(n)) Guard(() => n._PhysicsProcess(physicsDelta));
            foreach (Node n in order)
                if (Alive(n) && n.ProcessEnabled) Guard(() => n._Process(delta));

            foreach (SceneTreeTimer timer in _timers.ToList())
            {
                timer.TimeLeft -= timer.ProcessInPhysics ? physicsDelta : delta;
                if (timer.TimeLeft > 0) continue;
                _timers.Remove(timer);
                Guard(() => timer.EmitSignal(SceneTreeTimer.SignalName.Timeout));
            }

            FlushDeferred();
            FlushDeletes();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    internal static void EnqueueDeferred(Action call)
    {
        lock (QueueLock) _deferred.Add(call);
    }

    internal static void EnqueueFree(Node node)
    {
        lock (QueueLock)
        {
            if (node.IsFreed || !DeleteSet.Add(node)) return;
            DeleteQueue.Add(node);
        }
    }

    internal static bool IsQueuedForDeletion(Node node)
    {
        lock (QueueLock) return DeleteSet.Contains(node);
    }

    /// <summary>Runs deferred calls, including those queued by deferred calls.</summary>
    internal static void FlushDeferred()
    {
        for (int round = 0; round < 1000; round++)
        {
            List<Action> calls;
            lock (QueueLock)
            {
                if (_deferred.Count == 0) return;
                calls = _deferred;
                _deferred = new List<Action>();
            }
            foreach (Action call in calls) Guard(call);
        }
    }

    internal static void FlushDeletes()
    {
        List<Node> nodes;
        lock (QueueLock)
        {
            nodes = DeleteQueue.ToList();
            DeleteQueue.Clear();
            DeleteSet.Clear();
        }
        foreach (Node n in nodes) Guard(n.FreeNow);
    }

    private void DeliverInput(InputEvent ev)
    {
        // Like the engine, input goes to the deepest, last nodes first.
        List<Node> order = TreeOrder();
        order.Reverse();
        foreach (Node n in order)
            if (Alive(n)) Guard(() => n._Input(ev));
        foreach (Node n in order)
            if (Alive(n)) Guard(() => n._UnhandledInput(ev));
    }

    private List<Node> TreeOrder()
    {
        var order = new List<Node>();
        Root.CollectTreeOrder(order);
        return order;
    }

    private bool Alive(Node n) => !n.IsFreed && n.Tree == this;

    /// <summary>An exception in a callback is printed and the loop goes on, as in the engine.</summary>
    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PrintErr($"ERROR: {e}"); }
    }

    internal sealed class FrameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();
        private readonly AutoResetEvent _signal = new(false);

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Enqueue((d, state));
            _signal.Set();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Current == this) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        public void RunPending()
        {
            int count = _queue.Count;
            for (int i = 0; i < count && _queue.TryDequeue(out var item); i++)
            {
                try { item.Callback(item.State); }
                catch (Exception e) { GD.PrintErr($"ERROR: {e}"); }
            }
        }

        public void WaitForWork(TimeSpan timeout)
        {
            if (_queue.IsEmpty) _signal.WaitOne(timeout);
        }
    }
}

/// <summary>Printing and global random numbers.</summary>
public static class GD
{
    private static readonly RandomNumberGenerator Rng = new();

    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void Print(params object[] what) => Console.Out.WriteLine(Join(what));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(Join(what));
    public static void PushWarning(string message) => Console.Error.WriteLine($"WARNING: {message}");
    public static void PushError(string message) => Console.Error.WriteLine($"ERROR: {message}");

    /// <summary>Float in [0, 1].</summary>
    public static float Randf() { lock (Rng) return Rng.Randf(); }
    public static uint Randi() { lock (Rng) return Rng.Randi(); }

    /// <summary>Loads a resource; the stand-in has no importers and no assets ship, so this gives null.</summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load(path) as T;

    private static string Join(object[] what) => string.Concat((what ?? System.Array.Empty<object>()).Select(Text));

    private static string Text(object o) => Variant.CreateFrom(o).ToString();
}

/// <summary>Engine clock.</summary>
public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Milliseconds since the program started.</summary>
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

/// <summary>Operating-system queries.</summary>
public static class OS
{
    private static string[] _userArgs = System.Array.Empty<string>();

    /// <summary>The arguments after "--" on the command line (set by the host at start).</summary>
    public static string[] GetCmdlineUserArgs() => (string[])_userArgs.Clone();

    internal static void SetCmdlineUserArgs(string[] args) => _userArgs = args ?? System.Array.Empty<string>();
}

/// <summary>Display queries: the stand-in has no screen, so no touchscreen either.</summary>
public static class DisplayServer
{
    public static bool IsTouchscreenAvailable() => false;
}

/// <summary>Project paths: res:// (the game folder) and user:// (the user data folder).</summary>
public static class ProjectSettings
{
    /// <summary>user:// is GODOT_USER_DIR, else ~/.local/share/godot/app_userdata/WorldOfDalnozoCraft
    /// (created on first use); res:// is GODOT_RES_DIR, else the 002_WorldOfDalnozoCraft folder found
    /// upward from the current directory. Other paths come back unchanged.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return System.IO.Path.Combine(UserDir(), path["user://".Length..]);
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return System.IO.Path.Combine(ResDir(), path["res://".Length..]);
        return path;
    }

    private static string UserDir()
    {
        string dir = System.Environment.GetEnvironmentVariable("GODOT_USER_DIR");
        if (string.IsNullOrEmpty(dir))
            dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".local", "share", "godot", "app_userdata", "WorldOfDalnozoCraft");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    private static string ResDir()
    {
        string dir = System.Environment.GetEnvironmentVariable("GODOT_RES_DIR");
        if (!string.IsNullOrEmpty(dir)) return dir;
        for (var d = new System.IO.DirectoryInfo(System.Environment.CurrentDirectory); d != null; d = d.Parent)
        {
            if (d.Name == "002_WorldOfDalnozoCraft") return d.FullName;
            string child = System.IO.Path.Combine(d.FullName, "002_WorldOfDalnozoCraft");
            if (System.IO.Directory.Exists(child)) return child;
        }
        return System.Environment.CurrentDirectory;
    }
}
