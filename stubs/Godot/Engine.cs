// Stand-in for the Godot engine's C# API (GodotSharp). The real package calls into the native engine
// from its first call, and no Godot 4 .NET engine can be had here, so this keeps the members the mod
// and its stand-ins use: a node tree, the SceneTree's frame event, key input and the controls with
// what is set on them. Nothing is drawn or laid out.
//
// The host (the example, the tests) drives it as the engine would: new SceneTree(), RunFrame(),
// Input.ParseInputEvent for keys, BaseButton.Click for a click, LineEdit.InsertTextAtCaret for
// typing, Range.Value for a slider and OptionButton.Pick for a dropdown.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public static class Engine
    {
        internal static SceneTree Loop;
        internal static ulong Frames;

        public static MainLoop GetMainLoop() => Loop;

        public static ulong GetProcessFrames() => Frames;
    }

    public abstract class MainLoop : GodotObject { }

    public class SceneTree : MainLoop
    {
        private readonly List<Action> _endOfFrame = new();

        public SceneTree()
        {
            Root = new Window { Name = "root", Tree = this };
            Engine.Loop = this;
        }

        public Window Root { get; }

        public event Action ProcessFrame;

        /// <summary>Host call: the engine runs one frame, then applies deferred sets and frees queued nodes.</summary>
        public void RunFrame()
        {
            Engine.Frames++;
            ProcessFrame?.Invoke();
            var due = _endOfFrame.ToArray();
            _endOfFrame.Clear();
            foreach (var a in due) a();
        }

        internal static void AtEndOfFrame(Action a)
        {
            if (Engine.Loop is null) a(); else Engine.Loop._endOfFrame.Add(a);
        }
    }

    public class GodotObject
    {
        internal bool Freed;

        public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

        public void SetDeferred(string property, object value) =>
            SceneTree.AtEndOfFrame(() => GetType().GetProperty(property)!.SetValue(this, value));
    }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new();
        private bool _queued;

        public Node() => Name = GetType().Name;

        public string Name { get; set; }

        internal Node Parent;

        public void AddChild(Node node)
        {
            node.Parent?._children.Remove(node);
            node.Parent = this;
            _children.Add(node);
        }

        public void RemoveChild(Node node)
        {
            if (_children.Remove(node)) node.Parent = null;
        }

        public void MoveChild(Node childNode, int toIndex)
        {
            _children.Remove(childNode);
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        }

        public List<Node> GetChildren(bool includeInternal = false) => _children.ToList();

        public SceneTree GetTree()
        {
            var n = this;
            while (n.Parent is not null) n = n.Parent;
            return (n as Window)?.Tree;
        }

        public Viewport GetViewport()
        {
            var n = this;
            while (n is not null && n is not Viewport) n = n.Parent;
            return (Viewport)n;
        }

        public bool IsQueuedForDeletion() => _queued;

        public void QueueFree()
        {
            if (_queued) return;
            _queued = true;
            SceneTree.AtEndOfFrame(Free);
        }

        public void Free()
        {
            if (Freed) return;
            foreach (var child in GetChildren()) child.Free();
            Parent?.RemoveChild(this);
            Freed = true;
        }
    }

    public class Viewport : Node
    {
        public Rect2 GetVisibleRect() => new(new Vector2(0, 0), new Vector2(1920, 1080));
    }

    public class Window : Viewport
    {
        internal SceneTree Tree;
    }

    public class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
    }

    public class InputEvent { }

    public class InputEventKey : InputEvent
    {
        public Key PhysicalKeycode { get; set; }
        public bool Pressed { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<Key> Held = new();

        public static bool IsPhysicalKeyPressed(Key keycode) => Held.Contains(keycode);

        public static void ParseInputEvent(InputEvent inputEvent)
        {
            if (inputEvent is not InputEventKey k) return;
            if (k.Pressed) Held.Add(k.PhysicalKeycode); else Held.Remove(k.PhysicalKeycode);
        }
    }

    public enum Key
    {
        None, Escape, Tab, Enter, Space, Quoteleft, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class GD
    {
        public static void Print(params object[] what) => System.Console.WriteLine(string.Concat(what));
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public readonly record struct Vector2(float X, float Y);

    public readonly record struct Rect2(Vector2 Position, Vector2 Size);

    public readonly record struct Color(float R, float G, float B, float A = 1f)
    {
        public Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);

        public Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    }

    public static class Colors
    {
        public static Color White => new(1, 1, 1);
    }
}
