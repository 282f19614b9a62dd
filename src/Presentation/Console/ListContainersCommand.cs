/*
 * Implements a console command that prints every loaded prefab carrying both a Piece and a
 * Container component. Each row shows the prefab's snap source, a ship/cart tag when ChestIdentity
 * does not treat it as a plain container, and an adjusted tag when SnapAdjustments has an entry
 * for it. Run refuses before a world is loaded, BuildRows walks the scene's prefab list through
 * IsListed and sorts the rows, and Options returns the container names from CommandUtil.
 */
using System;
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;

namespace ChestSnapping.Presentation.Console
{
    // chestsnap_list - every prefab the ZNetScene holds that is a buildable container, with its
    // current snap state and whether it is adjusted. Optional name filter.
    internal class ListContainersCommand : KyCommand
    {
        /// <summary>
        /// Width the name is padded to. PadRight does not cut longer names, so those push the rest
        /// of their row to the right.
        /// </summary>
        private const int NameColumnWidth = 32;
        public override string Name => "chestsnap_list";
        public override string Help => "Lists buildable container prefabs and whether they have snap points. Usage: chestsnap_list [name filter]";

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("ListContainersCommand.Run(args={0})", (object)args));
            }
            // Prefabs come from ZNetScene, which is null in the main menu.
            if (ZNetScene.instance == null)
            {
                CommandUtil.Print("Load into a world first (prefabs are not available in the main menu).");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("ListContainersCommand.Run: returns - inputs (args={0})", (object)args));
                }
                return;
            }
            // Only the first word is used as the filter; a missing word lists all containers.
            string filter = args != null && args.Length > 0 ? args[0] : null;
            List<string> rows = BuildRows(filter);
            CommandUtil.Print("Buildable containers (" + rows.Count + "):");
            foreach (string row in rows)
            {
                CommandUtil.Print("  " + row);
            }
            CommandUtil.Print("Add one with: chestsnap_add <prefab_name>");
        }

        private static List<string> BuildRows(string filter)
        {
            List<string> rows = new List<string>();
            foreach (UnityEngine.GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (IsListed(prefab, filter))
                {
                    string source = ChestIdentity.Source(prefab);
                    string state = source != null
                                       ? "snap points (" + source + ")"
                                       : "-";
                    string plain = ChestIdentity.IsPlainContainer(prefab) ? "" : "  [ship/cart]";
                    string adjusted = SnapAdjustments.Get(prefab.name) != null ? "  [adjusted]" : "";
                    // A prefab with no snap source that is not a plain container and is adjusted
                    // gives its padded name followed by "-  [ship/cart]  [adjusted]".
                    rows.Add(prefab.name.PadRight(NameColumnWidth) + state + plain + adjusted);
                }
            }
            // Each row starts with the prefab name, so sorting the rows orders them by name
            // without case.
            rows.Sort(StringComparer.OrdinalIgnoreCase);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ListContainersCommand.BuildRows: returns " + rows.Count + " row(s) for filter '" + filter + "'");
            }
            return rows;
        }

        private static bool IsListed(UnityEngine.GameObject prefab, string filter)
        {
            bool listedType = prefab != null && prefab.GetComponent<Piece>() != null
                                             && prefab.GetComponent<Container>() != null;
            // The filter is a case-insensitive substring of the name, so "chest" matches any name
            // containing it. A null or empty filter matches all.
            bool matchesFilter = string.IsNullOrEmpty(filter)
                                 || (prefab != null && prefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            bool result = listedType && matchesFilter;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ListContainersCommand.IsListed: returns {result} (listed={listedType}, matches={matchesFilter})");
            }
            return result;
        }

        public override System.Collections.Generic.List<string> Options()
        {
            System.Collections.Generic.List<string> result = CommandUtil.ContainerPrefabNames();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("ListContainersCommand.CommandOptionList: returns " + result);
            }
            return result;
        }
    }
}
