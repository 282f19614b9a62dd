// Plain stand-in for Unity's UIElements (the engine is not served by any registry): a tree of
// elements with the style fields, labels, buttons, text and dropdown fields the hub pages use.
// Button.Click, TextField.value and DropdownField.value act as the user's input; schedule.Tick
// stands for one pass of the panel's update loop after the scheduled interval.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }

    public class Style
    {
        public float flexShrink, flexGrow, minWidth, height, marginTop, marginBottom;
        public Color backgroundColor;
        public DisplayStyle display = DisplayStyle.Flex;
    }

    public class ScheduledItem
    {
        internal readonly Action action;
        public long intervalMs { get; private set; }
        internal ScheduledItem(Action action) { this.action = action; }
        public ScheduledItem Every(long ms) { intervalMs = ms; return this; }
    }

    public class Scheduler
    {
        private readonly List<ScheduledItem> _items = new List<ScheduledItem>();
        public ScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem(action);
            _items.Add(item);
            return item;
        }
        // One update pass: every item whose interval has passed runs once.
        public void Tick()
        {
            // Tick runs every scheduled item on each call and never reads intervalMs, whereas
            // Unity runs an item only when its Every interval has elapsed.
            foreach (var item in _items.ToArray()) item.action();
        }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        public string name { get; set; }
        public Style style { get; } = new Style();
        public object userData { get; set; }
        public Scheduler schedule { get; } = new Scheduler();
        public VisualElement parent { get; private set; }
        public int childCount => _children.Count;
        public IEnumerable<VisualElement> Children() => _children.ToArray();
        /// <summary>
        /// Add here does not take the child out of a former parent's list, whereas Unity's Add
        /// first removes it from its old parent.
        /// </summary>
        public void Add(VisualElement child)
        {
            child.parent = this;
            _children.Add(child);
        }
        public void Clear()
        {
            foreach (var child in _children) child.parent = null;
            _children.Clear();
        }
    }

    public class Label : VisualElement
    {
        public string text { get; set; }
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : VisualElement
    {
        public string text { get; set; }
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        public void Click() => clicked?.Invoke();
    }

    public class TextField : VisualElement
    {
        private string _value = "";
        public string label { get; set; }
        public int maxLength { get; set; } = -1;
        public event Action<string> changed;
        public string value
        {
            get => _value;
            set
            {
                string v = value ?? "";
                if (maxLength >= 0 && v.Length > maxLength) v = v.Substring(0, maxLength);
                if (v == _value) return;
                _value = v;
                changed?.Invoke(v);
            }
        }
    }

    public class DropdownField : VisualElement
    {
        private string _value;
        public List<string> choices { get; set; } = new List<string>();
        public event Action<string> changed;
        public string value
        {
            get => _value;
            set
            {
                if (value == _value) return;
                _value = value;
                changed?.Invoke(value);
            }
        }
        public void SetValueWithoutNotify(string v) => _value = v;
    }
}
