// Stand-in for BoneLib, the game's modding library: the local player, the BoneMenu settings pages
// and the popup notifications. Pages keep their subpages and elements in order, and the player's
// side uses them as the in-game menu does; notifications are written to the console.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>The local player's rig, null before one exists.</summary>
        public static RigManager RigManager { get; internal set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public static Page Root { get; private set; } = new Page("BoneMenu", Color.white);

        internal static void ResetRoot() { Root = new Page("BoneMenu", Color.white); }

        Page(string name, Color color) { Name = name; Color = color; }

        public string Name { get; }
        public Color Color { get; set; }
        public List<Page> Pages { get; } = new List<Page>();
        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color) { Page page = new Page(name, color); Pages.Add(page); return page; }
        public Element CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public Element CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) => Add(new NumberElement<float>(name, color, value, min, max, (v, sign) => v + sign * increment, callback));
        public Element CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) => Add(new NumberElement<int>(name, color, value, min, max, (v, sign) => v + sign * increment, callback));
        public Element CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public Element CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        Element Add(Element element) { Elements.Add(element); return element; }

        /// <summary>Player side: opens the subpage of that name.</summary>
        public Page OpenPage(string name) => Pages.Find(p => p.Name == name) ?? throw new KeyNotFoundException("no page " + name + " in " + Name);

        /// <summary>Player side: the element of that name on this page.</summary>
        public Element Find(string name) => Elements.Find(e => e.Name == name) ?? throw new KeyNotFoundException("no element " + name + " in " + Name);
    }

    /// <summary>Player side: a function runs, a bool flips, an enum steps to its next value; ints and floats step up or down.</summary>
    public abstract class Element
    {
        protected Element(string name, Color color) { Name = name; Color = color; }
        public string Name { get; }
        public Color Color { get; set; }
        public virtual void Press() => throw new InvalidOperationException(Name + " is not pressed");
        public virtual void Increase() => throw new InvalidOperationException(Name + " has no value to step");
        public virtual void Decrease() => throw new InvalidOperationException(Name + " has no value to step");
    }

    public class FunctionElement : Element
    {
        readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public override void Press() => _callback();
    }

    public class BoolElement : Element
    {
        readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        public override void Press() { Value = !Value; _callback(Value); }
    }

    public class EnumElement : Element
    {
        readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }

        /// <summary>Steps to the next value of the enum's type, wrapping around.</summary>
        public override void Press()
        {
            Array values = Enum.GetValues(Value.GetType());
            Value = (Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length);
            _callback(Value);
        }
    }

    /// <summary>An int or a float, stepped by its increment within min..max.</summary>
    public class NumberElement<T> : Element where T : IComparable<T>
    {
        readonly T _min, _max;
        readonly Func<T, int, T> _step;
        readonly Action<T> _callback;

        public NumberElement(string name, Color color, T value, T min, T max, Func<T, int, T> step, Action<T> callback) : base(name, color)
        {
            Value = value; _min = min; _max = max; _step = step; _callback = callback;
        }

        public T Value { get; private set; }
        public override void Increase() => Step(1);
        public override void Decrease() => Step(-1);

        void Step(int sign)
        {
            T next = _step(Value, sign);
            Value = next.CompareTo(_max) > 0 ? _max : next.CompareTo(_min) < 0 ? _min : next;
            _callback(Value);
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>The popup, written to the console.</summary>
        public static void Send(Notification notification) => Console.WriteLine("[Notification] " + notification.Title + ": " + notification.Message);
    }
}
