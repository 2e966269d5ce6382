// Stand-in for PluginConfigurator (the configurator mod's API): configurators, panels, headers,
// fields and buttons kept in memory as a tree; saved field values live in a per-configurator
// key=value file under BepInEx's config folder. The menu is text only (see StandInMenu).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using PluginConfig.API;

namespace PluginConfig
{
    /// <summary>
    /// Each panel, header, button and field adds itself to its parent panel's children on
    /// construction, so the menu walks them in the order they were created. Saved values are loaded
    /// once by Create, and each value field reads its own guid from them in its constructor,
    /// falling back to the default when no saved text exists, it does not parse, or saving is off.
    /// Apply, Save and Fire are separate steps that the menu calls in that order; setting value
    /// from code runs none of them.
    /// </summary>
    public static class PluginConfiguratorController
    {
        public static List<PluginConfigurator> configs = new List<PluginConfigurator>();
    }
}

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        public Sprite image;
        public string guid, displayName;
        public ConfigPanel rootPanel;
        private Dictionary<string, string> config = new Dictionary<string, string>();

        internal string FilePath => Path.Combine(Paths.ConfigPath, "PluginConfigurator", guid + ".config");

        public static PluginConfigurator Create(string displayName, string guid)
        {
            var c = new PluginConfigurator { displayName = displayName, guid = guid };
            c.rootPanel = new ConfigPanel(c, displayName);
            if (File.Exists(c.FilePath))
                foreach (var l in File.ReadAllLines(c.FilePath))
                {
                    int i = l.IndexOf('=');
                    if (i > 0) c.config[l.Substring(0, i)] = l.Substring(i + 1);
                }
            PluginConfiguratorController.configs.Add(c);
            return c;
        }

        internal bool TryGet(string key, out string v) => config.TryGetValue(key, out v);

        internal void Save(string key, string v)
        {
            config[key] = v;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, config.Select(p => p.Key + "=" + p.Value));
        }
    }

    public class ConfigPanel
    {
        public readonly PluginConfigurator rootConfig;
        public string displayName, guid;
        internal readonly List<object> children = new List<object>();

        internal ConfigPanel(PluginConfigurator root, string displayName) { rootConfig = root; this.displayName = displayName; guid = ""; }

        public ConfigPanel(ConfigPanel parent, string displayName, string guid)
        {
            rootConfig = parent.rootConfig; this.displayName = displayName; this.guid = guid;
            parent.children.Add(this);
        }
    }

    /// Common part of every value field: identity, greyed-out state, and the hooks the menu uses.
    public abstract class ConfigField
    {
        public string displayName, guid;
        public bool interactable = true;
        internal readonly ConfigPanel parentPanel;
        internal bool save = true;

        protected ConfigField(ConfigPanel parent, string displayName, string guid)
        {
            parentPanel = parent; this.displayName = displayName; this.guid = guid;
            parent.children.Add(this);
        }

        internal abstract string Text { get; }
        internal virtual string Choices => "";
        internal abstract bool Apply(string text);   // parse and assign; false if it does not parse
        internal abstract void Fire();               // postValueChangeEvent with the current value
        protected bool Saved(out string s) { s = null; return save && parentPanel.rootConfig.TryGet(guid, out s); }
    }

    public abstract class ValueField<T> : ConfigField
    {
        public T value { get; set; }
        public event Action<T> postValueChangeEvent;

        protected ValueField(ConfigPanel parent, string displayName, string guid, T defaultValue, bool saveToConfig = true)
            : base(parent, displayName, guid)
        {
            save = saveToConfig;
            value = Saved(out var s) && Parse(s, out var v) ? v : defaultValue;
        }

        internal abstract bool Parse(string s, out T v);
        internal override string Text => $"{value}";
        internal override bool Apply(string text) { if (!Parse(text, out var v)) return false; value = v; return true; }
        internal override void Fire() => postValueChangeEvent?.Invoke(value);
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader
    {
        public string text;
        public int textSize;
        public ConfigHeader(ConfigPanel parent, string text, int textSize) { this.text = text; this.textSize = textSize; parent.children.Add(this); }
    }
}

namespace PluginConfig.API.Functionals
{
    public class ButtonField
    {
        public string text, guid;
        public event Action onClick;
        public ButtonField(ConfigPanel parent, string text, string guid) { this.text = text; this.guid = guid; parent.children.Add(this); }
        internal void Click() => onClick?.Invoke();
    }
}

namespace PluginConfig.API.Fields
{
    public class BoolField : ValueField<bool>
    {
        public BoolField(ConfigPanel parent, string displayName, string guid, bool defaultValue) : base(parent, displayName, guid, defaultValue) { }
        internal override bool Parse(string s, out bool v) => bool.TryParse(s, out v);
    }

    /// Out-of-range input is clamped when setToNearestValidValueOnInvalidInput, else rejected.
    public class IntField : ValueField<int>
    {
        public int minimumValue, maximumValue;
        public bool setToNearestValidValueOnInvalidInput;

        public IntField(ConfigPanel parent, string displayName, string guid, int defaultValue, int minimumValue, int maximumValue, bool setToNearestValidValueOnInvalidInput)
            : base(parent, displayName, guid, defaultValue)
        {
            this.minimumValue = minimumValue; this.maximumValue = maximumValue;
            this.setToNearestValidValueOnInvalidInput = setToNearestValidValueOnInvalidInput;
        }

        internal override bool Parse(string s, out int v) => int.TryParse(s, out v);
        internal override string Choices => $"  [{minimumValue}..{maximumValue}]";

        internal override bool Apply(string text)
        {
            if (!Parse(text, out var v)) return false;
            int c = Math.Clamp(v, minimumValue, maximumValue);
            if (c != v && !setToNearestValidValueOnInvalidInput) return false;
            value = c;
            return true;
        }
    }

    public class KeyCodeField : ValueField<KeyCode>
    {
        public KeyCodeField(ConfigPanel parent, string displayName, string guid, KeyCode defaultValue) : base(parent, displayName, guid, defaultValue) { }
        internal override bool Parse(string s, out KeyCode v) => Enum.TryParse(s, true, out v) && Enum.IsDefined(v) && !char.IsDigit(s.Trim()[0]);
    }

    /// allowEmptyValues: an empty entry is accepted; saveToConfig: the value is loaded from / saved to the config file.
    public class StringField : ValueField<string>
    {
        public bool allowEmptyValues;

        public StringField(ConfigPanel parent, string displayName, string guid, string defaultValue, bool allowEmptyValues, bool saveToConfig)
            : base(parent, displayName, guid, defaultValue, saveToConfig) { this.allowEmptyValues = allowEmptyValues; }

        internal override bool Parse(string s, out string v) { v = s; return s != null; }
        internal override bool Apply(string text) => (allowEmptyValues || !string.IsNullOrEmpty(text)) && base.Apply(text);
    }

    /// A drop-down: the player can pick one of its values; code may set any text.
    public class StringListField : ConfigField
    {
        private readonly List<string> values;
        public string value { get; set; }
        public event Action<string, int> postValueChangeEvent;

        public StringListField(ConfigPanel parent, string displayName, string guid, IEnumerable<string> values, string defaultValue)
            : base(parent, displayName, guid)
        {
            this.values = new List<string>(values);
            value = Saved(out var s) && this.values.Contains(s) ? s : defaultValue;
        }

        public void AddValue(string v) => values.Add(v);
        public void RemoveAt(int index) => values.RemoveAt(index);

        internal override string Text => value;
        internal override string Choices => "  [" + string.Join(" | ", values) + "]";
        internal override bool Apply(string text) { if (!values.Contains(text)) return false; value = text; return true; }
        internal override void Fire() => postValueChangeEvent?.Invoke(value, values.IndexOf(value));
    }
}
