// Stand-in for the BoneLib modding library (not the library itself): the player's rig and avatar
// as the game hands them, and the in-game BoneMenu as a tree of pages and elements that keep their
// name, value and callback so that the user (here the example host) can press them. Nothing is
// drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    // Both stay null until the game has loaded the player's rig; the host sets them.
    public static class Player
    {
        public static Component RigManager { get; set; }

        public static Component Avatar { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; }
    }

    // A bool, float or enum value with the callback that a change of it calls.
    public sealed class ValueElement<T> : Element
    {
        private readonly Action<T> callback;

        public ValueElement(string name, T value, Action<T> callback) : base(name)
        {
            Value = value;
            this.callback = callback;
        }

        public T Value { get; private set; }

        public void SetValue(T value)
        {
            Value = value;
            callback(value);
        }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Action callback) : base(name)
        {
            this.callback = callback;
        }

        public void Press()
        {
            callback();
        }
    }

    public sealed class Page : Element
    {
        public Page(string name) : base(name) { }

        // The menu's top page; the host starts each game with a new one.
        public static Page Root { get; set; } = new Page("Root");

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color)
        {
            return Add(new Page(name));
        }

        public ValueElement<bool> CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new ValueElement<bool>(name, startValue, callback));
        }

        // The range and step are for the menu's arrows; a value set directly is passed on as it is.
        public ValueElement<float> CreateFloat(string name, Color color, float startValue, float increment,
            float minValue, float maxValue, Action<float> callback)
        {
            return Add(new ValueElement<float>(name, startValue, callback));
        }

        public ValueElement<Enum> CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
        {
            return Add(new ValueElement<Enum>(name, value, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}
