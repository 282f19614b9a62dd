// The host's part, and no more: what BepInEx and the game do around the plug-in. It builds a world
// of game pieces through the game stand-in, creates the Plugin component as the host does and calls
// its Awake, Start, Update and OnDestroy, and turns each input line into one host or player action.
// Every result it prints is read back from the world, the config, the hub or a hook: the plug-in's
// own classes compute it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestSnapping.Example
{
    /// <summary>
    /// Holds one world, at most one loaded plug-in and the objects both create. Run takes one line
    /// at a time, and later inputs depend on earlier ones. "load" must come before "set", "edit",
    /// "order", "update" and "destroy", because these reach the plug-in through _plugin, which is
    /// null until then.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Key that "kydltools" fills in the static Chainloader.PluginInfos table and that Dispose
        /// removes again. Without that removal the entry would outlive this host.
        /// </summary>
        private const string KydlToolsGuid = "com.velvemex.KydlTools";
        /// <summary>
        /// Every number is parsed and printed in the invariant culture, so "1.4" reads and prints
        /// the same under any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The game's build pieces the world offers: name, size (x, y, z) and whether it holds items.
        private static readonly (string Name, float X, float Y, float Z, bool Container)[] GamePieces =
        {
            ("piece_chest_wood", 1.4f, 0.9f, 0.8f, true), ("piece_chest", 1.8f, 1.1f, 1.0f, true),
            ("piece_chest_private", 1.4f, 0.9f, 0.8f, true), ("piece_chest_blackmetal", 2.0f, 1.2f, 1.1f, true),
            ("piece_chest_grausten", 1.8f, 1.1f, 1.0f, true), ("piece_chest_warderobe", 1.4f, 2.2f, 0.7f, true),
            ("piece_chest_barrel", 1.0f, 1.3f, 1.0f, true),
            ("piece_pot1", 0.6f, 0.8f, 0.6f, true), ("piece_pot1_cracked", 0.6f, 0.8f, 0.6f, true), ("piece_pot1_red", 0.6f, 0.8f, 0.6f, true),
            ("piece_pot2", 0.7f, 0.9f, 0.7f, true), ("piece_pot2_cracked", 0.7f, 0.9f, 0.7f, true), ("piece_pot2_red", 0.7f, 0.9f, 0.7f, true),
            ("piece_pot3", 0.8f, 1.0f, 0.8f, true), ("piece_pot3_cracked", 0.8f, 1.0f, 0.8f, true), ("piece_pot3_red", 0.8f, 1.0f, 0.8f, true),
            ("wood_floor", 2.0f, 0.5f, 2.0f, false),
        };

        /// <summary>
        /// Folder handed to the plug-in through BEPINEX_CONFIG_PATH in Load; the .cfg file is
        /// created there.
        /// </summary>
        private readonly string _configDir;
        /// <summary>
        /// Objects built by World. Dispose destroys them together with the placed pieces.
        /// </summary>
        private readonly List<GameObject> _owned = new List<GameObject>();
        /// <summary>
        /// Every placed piece in placement order. Last searches it from the end, so the newest
        /// piece of a prefab wins.
        /// </summary>
        private readonly List<GameObject> _placed = new List<GameObject>();
        private GameObject _pluginObject;
        /// <summary>
        /// Null before "load" and again after "destroy"; Config and Dispose both check it.
        /// </summary>
        private Plugin _plugin;
        /// <summary>
        /// Offsets panel kept between "hub" inputs, so "add" and "remove" click controls of the
        /// same panel whose blocks were listed before.
        /// </summary>
        private VisualElement _panel;

        public Host(string configDir) { _configDir = configDir; }

        /// <summary>
        /// Null while no plug-in is loaded, so Set and Order then throw NullReferenceException.
        /// </summary>
        public ConfigFile Config => _plugin?.Config;

        /// <summary>Runs each line and returns what it printed.</summary>
        public string RunAll(IEnumerable<string> lines) => string.Join("\n", lines.Select(Run).Where(s => s.Length > 0));

        /// <summary>
        /// w holds the words of the trimmed line; w[0] picks the action. rest keeps everything
        /// after the first word with its inner spaces, for inputs whose argument is free text.
        /// Blank lines and lines starting with "#" return "", which RunAll drops. Too few words
        /// throw IndexOutOfRangeException.
        /// </summary>
        public string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            // Example: "cmd  chestsnap  help" gives w[0] = "cmd" and rest = "chestsnap  help",
            // with the double space kept.
            string rest = line.Trim().Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "world": return World();
                // "prefab NAME x y z chest": only a sixth word exactly "chest" makes the piece a
                // container.
                case "prefab": ZNetScene.instance.AddPiecePrefab(w[1], V(w, 2), w.Length > 5 && w[5] == "chest"); return "prefab " + w[1] + " added";
                // Only the key matters: the PluginInfo is left empty, but the table now lists that
                // guid as loaded.
                case "kydltools": Chainloader.PluginInfos[KydlToolsGuid] = new PluginInfo(); return "KydlTools loaded";
                case "load": return Load();
                case "update": Call("Update"); return "";
                case "destroy": return Destroy();
                // "place NAME x y z [yaw]"; the yaw defaults to 0 when the sixth word is absent.
                case "place": return Place(w[1], V(w, 2), w.Length > 5 ? F(w[5]) : 0f);
                case "points": return Points(w[1]);
                case "ghost": Player.m_localPlayer.SetupPlacementGhost(ZNetScene.instance.GetPrefab(w[1])); return "holding " + w[1];
                case "aim": return Aim(V(w, 1));
                case "frame": return Frame();
                case "support": return Support();
                case "set": return Set(rest, false);
                case "edit": return Set(rest, true);
                case "cmd": return Command(rest);
                case "api": return Api(w);
                case "hub": return Hub(w.Length > 1 ? w[1] : "", w.Length > 2 ? w[2] : "");
                case "hook": return w[1] + " -> " + TestHookRunner.Run(w[1], w.Skip(2).ToArray());
                case "order": return Order();
                case "loc": return w[1] + " -> " + LocalizationManager.Instance.TryTranslate(w[1]);
                default: return "unknown input: " + line;
            }
        }

        private string World()
        {
            // The ground comes back already built, so it goes into _owned directly instead of
            // through Own.
            _owned.Add(ZNetScene.CreateGround());
            var scene = Own("_NetScene").AddComponent<ZNetScene>();
            foreach (var p in GamePieces) scene.AddPiecePrefab(p.Name, new Vector3(p.X, p.Y, p.Z), p.Container);
            Own("_GameMain").AddComponent<GameCamera>();
            Own("Player").AddComponent<Player>();
            Own("_Console").AddComponent<global::Console>();
            return "world with " + scene.m_prefabs.Count + " piece prefabs";
        }

        private GameObject Own(string name)
        {
            var go = new GameObject(name);
            _owned.Add(go);
            return go;
        }

        // The host creates the plug-in's object and component (Awake), then calls Start.
        private string Load()
        {
            // Must be set before AddComponent: the plug-in's base constructor reads
            // Paths.ConfigPath, which reads this variable, to decide where its .cfg file lives.
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", _configDir);
            _pluginObject = new GameObject("BepInEx_Manager");
            _plugin = _pluginObject.AddComponent<Plugin>();
            Call("Start");
            return "loaded " + Plugin.ModName + " " + Plugin.ModVersion + ", config " + _plugin.Config.ConfigFilePath;
        }

        /// <summary>
        /// The lifecycle methods are non-public instance methods, so reflection finds them. A name
        /// Plugin lacks makes GetMethod return null and the Invoke throw NullReferenceException.
        /// </summary>
        private void Call(string method) =>
            typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);

        private string Destroy()
        {
            // OnDestroy runs before the object is destroyed. Clearing _plugin afterwards keeps
            // Dispose from calling it a second time.
            Call("OnDestroy");
            UnityEngine.Object.Destroy(_pluginObject);
            _plugin = null;
            return "plug-in destroyed";
        }

        private string Place(string prefab, Vector3 at, float yaw)
        {
            var go = ZNetScene.instance.Place(prefab, at, yaw);
            _placed.Add(go);
            return "placed " + prefab + " at " + Fmt(at) + ": " + Points(prefab);
        }

        /// <summary>
        /// Placed objects are named "prefab(...)", so matching "NAME(" keeps "piece_pot1" from
        /// matching "piece_pot1_red(Clone)". Null entries are skipped.
        /// </summary>
        private GameObject Last(string prefab) =>
            _placed.LastOrDefault(g => g != null && g.name.StartsWith(prefab + "(", StringComparison.Ordinal));

        // The snap points of the last placed piece of a prefab: count, span of the box, the first
        // point and the markers on them.
        private string Points(string prefab)
        {
            var go = Last(prefab);
            if (go == null) return "no placed " + prefab;
            var pts = new List<Transform>();
            go.GetComponent<Piece>().GetSnapPoints(pts);
            if (pts.Count == 0) return "0 snap points";
            var local = pts.Select(t => t.localPosition).ToList();
            // Per-axis max minus min of the local positions; points at x -0.7 and 0.7 give an x
            // span of 1.4.
            var span = new Vector3(local.Max(p => p.x) - local.Min(p => p.x), local.Max(p => p.y) - local.Min(p => p.y), local.Max(p => p.z) - local.Min(p => p.z));
            // A point counts as marked when it has a child named "chestsnap_marker".
            int markers = pts.Count(t => t.Find("chestsnap_marker") != null);
            return pts.Count + " snap points, box " + Fmt(span) + ", first " + pts[0].name + " at " + Fmt(local[0]) + ", " + markers + " markers";
        }

        // The camera looks straight down at a point from above.
        private string Aim(Vector3 at)
        {
            var cam = GameCamera.instance.transform;
            // Five units straight above the point. The up vector is forward because LookRotation
            // has no defined roll when up is parallel to the view direction.
            cam.position = at + new Vector3(0f, 5f, 0f);
            cam.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            return "aiming at " + Fmt(at);
        }

        private string Frame()
        {
            var player = Player.m_localPlayer;
            // One Player.Update moves the placement ghost for the current camera aim before it is
            // read.
            player.Update();
            // m_placementGhost is non-public, so Traverse reads it through reflection; a wrong
            // field name throws NullReferenceException.
            var ghost = Traverse(player, "m_placementGhost");
            // A missing or inactive ghost prints "hidden". The yaw is printed with at most one
            // decimal.
            return "ghost " + (ghost != null && ghost.activeSelf ? "at " + Fmt(ghost.transform.position) + ", yaw "
                + ghost.transform.eulerAngles.y.ToString("0.#", Inv) : "hidden") + ", placement " + player.Status;
        }

        private static GameObject Traverse(Player player, string field) =>
            (GameObject)typeof(Player).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);

        private string Support()
        {
            // Support is recomputed for every piece first, so each value reflects everything
            // placed so far.
            WearNTear.UpdateAllSupport();
            return string.Join(", ", _placed.Where(g => g != null).Select(g =>
                g.name.Replace("(Clone)", "") + " at " + Fmt(g.transform.position) + " support " + g.GetComponent<WearNTear>().GetSupport().ToString("0", Inv)));
        }

        // "Section.Key=value": set in game (the config manager) or edited in the .cfg file on disk.
        private string Set(string text, bool onDisk)
        {
            // The text needs a '.' before an '='; a missing one makes Substring throw. The section
            // ends at the first dot. Example: "Snapping.Enabled = false" gives section "Snapping",
            // key "Enabled" and value "false".
            int dot = text.IndexOf('.'), eq = text.IndexOf('=');
            string section = text.Substring(0, dot), key = text.Substring(dot + 1, eq - dot - 1).Trim(), value = text.Substring(eq + 1).Trim();
            if (!onDisk)
            {
                // Goes through the entry, so the text is parsed and clamped and SettingChanged
                // fires immediately. Text that fails to parse leaves the value unchanged while the
                // reply still echoes it.
                if (!Config.TryGetValue(new ConfigDefinition(section, key), out var entry)) return "no setting " + section + "." + key;
                entry.SetSerializedValue(value);
                return section + "." + key + " = " + value;
            }
            // Rewrites only the "key =" line inside the matching section header and keeps every
            // other line. An unknown key leaves the file's content unchanged, although the file is
            // still rewritten.
            var path = Config.ConfigFilePath;
            var lines = File.ReadAllLines(path).ToList();
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                // The prefix includes " =", so key "Enabled" does not match a line "EnabledX = 1".
                if (l.StartsWith("[")) current = l.Trim('[', ']');
                else if (current == section && l.StartsWith(key + " =", StringComparison.Ordinal)) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(path, lines);
            // Moves the write time a second ahead so a watcher comparing last-write times, like
            // ConfigReloader, sees a change even if the previous write had the same timestamp.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
            return "edited " + Path.GetFileName(path) + ": " + section + "." + key + " = " + value;
        }

        // A typed console line, and what the console printed for it.
        private string Command(string line)
        {
            var console = global::Console.instance;
            // Lines already on the console are skipped, so only what this command printed is
            // returned.
            int before = console.Lines.Count;
            if (!CommandManager.Instance.Execute(line)) return "> " + line + "\nunknown command";
            return "> " + line + "\n" + string.Join("\n", console.Lines.Skip(before));
        }

        // Another plug-in calling the public API.
        private string Api(string[] w)
        {
            // For "ischest" the name is resolved by Last to the newest placed object of that
            // prefab, or null when none was placed.
            string name = w.Length > 2 ? w[2] : "";
            switch (w[1])
            {
                case "register": return "RegisterChest(" + name + ") -> " + ChestSnappingApi.RegisterChest(name);
                case "unregister": return "UnregisterChest(" + name + ") -> " + ChestSnappingApi.UnregisterChest(name);
                case "ischest": return "IsChest(" + name + ") -> " + ChestSnappingApi.IsChest(Last(name));
                case "stacking": return "IsStackingOn() -> " + ChestSnappingApi.IsStackingOn();
                // Any other second word prints ApiVersion; with no second word, w[1] throws.
                default: return "ApiVersion -> " + ChestSnappingApi.ApiVersion;
            }
        }

        // The hub: its tabs, the Offsets panel's blocks, and the panel's own Add and Remove controls.
        private string Hub(string action, string prefab)
        {
            const string guid = Plugin.ModGuid;
            // Built on the first "hub" input and rebuilt whenever no action is given, so a bare
            // "hub" always lists a freshly built panel.
            if (_panel == null || action == "") _panel = KyHub.BuildGroupPanel(guid, "Offsets");
            if (action == "add")
            {
                // Types into the first text field of the panel and then clicks "Add prefab", as a
                // user would.
                Find<TextField>(_panel).First().value = prefab;
                Find<Button>(_panel).First(b => b.text == "Add prefab").Click();
            }
            else if (action == "remove")
            {
                // Finds the block header whose text ends in the prefab name and takes its parent
                // as the block, then clicks that block's own Remove. First throws
                // InvalidOperationException when no match exists.
                var block = Find<Button>(_panel).First(b => b.text.Trim().EndsWith(prefab, StringComparison.Ordinal) && b.text != "Remove").parent;
                Find<Button>(block).First(b => b.text == "Remove").Click();
            }
            // Ticks the panel's scheduler so work queued by the click runs before the blocks are
            // listed.
            _panel?.schedule.Tick();
            // Block headers are buttons starting with ">  " or "v  "; the three-character prefix
            // is cut to leave the name.
            var blocks = _panel == null ? new List<string>() : Find<Button>(_panel).Where(b => b.text.StartsWith(">  ") || b.text.StartsWith("v  ")).Select(b => b.text.Substring(3)).ToList();
            return "hub: settings tab " + (KyHub.HasTab(guid, "settings") ? "yes" : "no") + ", offsets panel " + (KyHub.HasGroupPanel(guid, "Offsets") ? "yes" : "no")
                + ", blocks [" + string.Join(", ", blocks) + "]";
        }

        /// <summary>
        /// Depth-first and pre-order: each match is yielded before its descendants. The root itself
        /// is never tested.
        /// </summary>
        private static IEnumerable<T> Find<T>(VisualElement root) where T : VisualElement
        {
            foreach (var child in root.Children())
            {
                if (child is T t) yield return t;
                foreach (var inner in Find<T>(child)) yield return inner;
            }
        }

        // What the configuration manager reads: each setting's Order tag, by type name and field.
        private string Order()
        {
            // Within a section, entries are sorted by Order descending. Untagged entries (null)
            // sort last, because null compares below every int? value.
            return string.Join("\n", Config.Values.GroupBy(e => e.Definition.Section).Select(g => "[" + g.Key + "] " + string.Join(", ",
                g.OrderByDescending(OrderOf).Select(e => e.Definition.Key + "(" + (OrderOf(e)?.ToString() ?? "-") + ")"))));
        }

        private static int? OrderOf(ConfigEntryBase e)
        {
            // The tag is matched by type name, not type. Order must be a public field, or GetField
            // returns null and GetValue throws.
            var tag = e.Description.Tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
            return (int?)tag?.GetType().GetField("Order").GetValue(tag);
        }

        /// <summary>
        /// Reads three numbers from w[i] to w[i+2]. For "place piece_chest 1 0 2 90" and i = 2 this
        /// gives (1, 0, 2), and the yaw 90 comes from w[5].
        /// </summary>
        private static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
        private static float F(string s) => float.Parse(s, Inv);
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 1.40 prints "1.4" and 2.00 prints "2".
        /// </summary>
        private static string Fmt(Vector3 v) => "(" + v.x.ToString("0.##", Inv) + ", " + v.y.ToString("0.##", Inv) + ", " + v.z.ToString("0.##", Inv) + ")";

        /// <summary>Leaves the world: the plug-in is destroyed if still loaded and every object goes.</summary>
        public void Dispose()
        {
            // Destroy runs only while loaded, so OnDestroy never runs twice.
            if (_plugin != null) Destroy();
            foreach (var go in _owned.Concat(_placed)) if (go != null) UnityEngine.Object.Destroy(go);
            // The table is static, so the entry is removed before another host starts.
            Chainloader.PluginInfos.Remove(KydlToolsGuid);
        }
    }
}
