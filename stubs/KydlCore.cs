// Small working replacement for KydlCore, the maker's shared library (never a package): the log,
// the feature contract, the console-command base, the test-hook attribute and runner, the Lab's
// self-test support, the test arena, localization, the mod hub and its UI controls. Written from
// the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static ManualLogSource _log;
        private static string _name = "";
        private static Func<bool> _verbose = () => false;
        private static readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>();

        public static void Init(ManualLogSource log, string name, Func<bool> verbose)
        {
            _log = log;
            _name = name;
            _verbose = verbose ?? (() => false);
        }

        private static ManualLogSource Log => _log ?? (_log = new ManualLogSource(_name));
        public static void Info(string message) => Log.LogInfo(message);
        public static void Warn(string message) => Log.LogWarning(message);
        public static void Error(string message) => Log.LogError(message);

        public static void Verbose(string message)
        {
            if (_verbose()) Log.LogDebug(message);
        }

        // A verbose line written at most once every `flow` seconds per key.
        public static void Every(string key, double flow, string message)
        {
            if (!_verbose()) return;
            DateTime now = DateTime.UtcNow;
            lock (_last)
            {
                if (_last.TryGetValue(key, out var last) && (now - last).TotalSeconds < flow) return;
                _last[key] = now;
            }
            Log.LogDebug(message);
        }
    }

    // A Jotunn console command whose completion options come from Options.
    public abstract class KyCommand : ConsoleCommand
    {
        public virtual List<string> Options() => new List<string>();
        public override List<string> CommandOptionList() => Options();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public string Id { get; }
        public TestHookAttribute(string id) { Id = id; }
    }

    // Finds a [TestHook] method by id in the loaded plug-ins, converts the string arguments to
    // its parameter types, calls it and reports its result, or FAIL with the exception's message.
    public static class TestHookRunner
    {
        public static string Run(string id, params string[] args)
        {
            MethodInfo hook = UnityEngine.Object.FindObjectsByType<BepInEx.BaseUnityPlugin>(FindObjectsSortMode.None)
                .Select(p => p.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<TestHookAttribute>()?.Id == id);
            if (hook == null) return "FAIL: no test hook " + id;
            ParameterInfo[] ps = hook.GetParameters();
            if (args.Length > ps.Length || args.Length < ps.Count(p => !p.IsOptional)) return "FAIL: " + id + " takes " + ps.Length + " argument(s)";
            try
            {
                object[] values = ps.Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue).ToArray();
                object result = hook.Invoke(null, values);
                if (hook.ReturnType == typeof(void)) return "ok";
                return Convert.ToString(result, CultureInfo.InvariantCulture) ?? "null";
            }
            catch (TargetInvocationException e)
            {
                return "FAIL: " + e.InnerException.Message;
            }
            catch (FormatException e)
            {
                return "FAIL: " + e.Message;
            }
        }
    }

    public static class TestLabSupport
    {
        // Runs every static parameterless string method of the test class and joins the verdicts,
        // one "Name: verdict" per line; with log set each verdict also goes to the log.
        public static string RunInGameTests(Type tests, bool log)
        {
            var lines = new List<string>();
            foreach (MethodInfo m in tests.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.ReturnType != typeof(string) || m.GetParameters().Length != 0 || m.IsSpecialName) continue;
                string verdict;
                try { verdict = (string)m.Invoke(null, null); }
                catch (TargetInvocationException e) { verdict = "FAIL: " + e.InnerException.Message; }
                lines.Add(m.Name + ": " + verdict);
                if (log) ModLog.Info("Test " + m.Name + ": " + verdict);
            }
            return string.Join("\n", lines);
        }
    }

    public static class TestArena
    {
        // The arena spot the Lab's placement tests work at.
        public static readonly Vector3 Spot = new Vector3(0f, 0f, 0f);

        public static string MovePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "FAIL: no local player";
            player.transform.position = Spot;
            return "moved to " + Spot;
        }
    }

    public static class Loc
    {
        public static void Register(Dictionary<string, string> english)
        {
            string language = "English";
            LocalizationManager.Instance.GetLocalization().AddTranslation(ref language, english);
        }
    }
}

namespace KydlCore.Core
{
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }
}

namespace KydlCore.Features.Hub.Contracts
{
    using KydlCore.Ui;

    public sealed class KyTab
    {
        public string Guid { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        internal Func<VisualElement> Body;
        // The hub draws the tab body when the tab is opened.
        public VisualElement Build() => Body();
    }

    public static class KyHub
    {
        private sealed class GroupPanel
        {
            internal Func<VisualElement> Body;
            internal Func<string, bool> Sections;
        }

        private static readonly Dictionary<string, string> _titles = new Dictionary<string, string>();
        private static readonly Dictionary<(string, string), KyTab> _tabs = new Dictionary<(string, string), KyTab>();
        private static readonly Dictionary<(string, string), GroupPanel> _panels = new Dictionary<(string, string), GroupPanel>();

        public static void SetModTitle(string guid, string title) => _titles[guid] = title;

        public static KyTab AddTab(string guid, string id, string title, Func<VisualElement> body)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(id) || body == null) return null;
            var tab = new KyTab { Guid = guid, Id = id, Title = title, Body = body };
            _tabs[(guid, id)] = tab;
            return tab;
        }

        public static bool HasTab(string guid, string id) => _tabs.ContainsKey((guid, id));
        public static KyTab GetTab(string guid, string id) => _tabs.TryGetValue((guid, id), out var tab) ? tab : null;
        public static void RemoveTab(string guid, string id) => _tabs.Remove((guid, id));

        // A mod's panel on a shared group tab; sections tells which config sections it draws.
        public static bool SetGroupPanel(string guid, string group, Func<VisualElement> body, Func<string, bool> sections)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(group) || body == null) return false;
            _panels[(guid, group)] = new GroupPanel { Body = body, Sections = sections ?? (s => false) };
            return true;
        }

        public static bool HasGroupPanel(string guid, string group) => _panels.ContainsKey((guid, group));
        public static VisualElement BuildGroupPanel(string guid, string group) => _panels.TryGetValue((guid, group), out var p) ? p.Body() : null;
        public static void RemoveGroupPanel(string guid, string group) => _panels.Remove((guid, group));

        // The standard config editor: one row per entry of the listed sections, in that order,
        // each a label and a field whose edit is written back to the entry.
        public static VisualElement ConfigEntries(ConfigFile config, string[] sections)
        {
            var root = new VisualElement { name = "config-entries" };
            foreach (string section in sections)
            {
                foreach (ConfigEntryBase entry in config.Values.Where(e => e.Definition.Section == section).ToList())
                {
                    TextField field = UiControls.TextField(entry.GetSerializedValue(), 200, v => entry.SetSerializedValue(v));
                    field.name = section + "." + entry.Definition.Key;
                    root.Add(UiControls.Line(new Label(entry.Definition.Key), field));
                }
            }
            return root;
        }
    }
}

namespace KydlCore.Ui
{
    public static class UiKit
    {
        public static readonly Color Border = new Color(0.35f, 0.35f, 0.35f, 1f);
    }

    public static class UiControls
    {
        public static Label Note(string text) => new Label(text);

        public static TextField TextField(string value, int maxLength, Action<string> changed)
        {
            var field = new TextField { maxLength = maxLength, value = value };
            if (changed != null) field.changed += changed;
            return field;
        }

        // Picking a choice hands it to picked; the placeholder shows until then.
        public static DropdownField Dropdown(List<string> choices, string placeholder, Func<string, string> format, Action<string> picked)
        {
            var dropdown = new DropdownField { choices = choices.Select(format).ToList() };
            dropdown.SetValueWithoutNotify(placeholder);
            dropdown.changed += v => { if (v != placeholder && picked != null) picked(v); };
            return dropdown;
        }

        public static VisualElement Line(params VisualElement[] items)
        {
            var row = new VisualElement();
            foreach (var item in items) row.Add(item);
            return row;
        }

        public static Button Button(string text, Action clicked, bool primary)
        {
            var button = new Button(clicked) { text = text, name = primary ? "primary" : null };
            return button;
        }
    }
}
