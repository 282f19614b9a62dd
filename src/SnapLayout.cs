using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ChestSnapping
{
    /// <summary>
    /// The 14-point snap layout. One definition is shared by object naming, localization keys
    /// and config token parsing, so the three can never drift apart.
    /// </summary>
    internal struct SnapDef
    {
        /// <summary>
        /// "chestsnap_" plus the lowercased English name with underscores, e.g. "Top Front Left"
        /// gives "chestsnap_top_front_left".
        /// </summary>
        public string TokenKey;
        public string EnglishName;
        /// <summary>
        /// Each component is -1, 0 or 1 and is multiplied by the bounds extents.
        /// </summary>
        public Vector3 Factor;

        /// <summary>GameObject name, prefixed with "$" so the game's localizer expands it to visible text.</summary>
        public string ObjectName
        {
            // Gives "$chestsnap_...", which must keep matching ChestSnapPoints.NamePrefix.
            get { return "$" + TokenKey; }
        }
    }

    internal static class SnapLayout
    {
        /// <summary>
        /// 8 corners, then the 6 face centres (bottom/top/back/front/left/right).
        /// Order is the config/console numbering.
        /// </summary>
        public static readonly SnapDef[] Points = Build();

        private static SnapDef[] Build()
        {
            var list = new List<SnapDef>();

            // Corners: bottom/top x front/back x left/right.
            float[] ys = { -1f, 1f };
            float[] zs = { 1f, -1f };  // front, back
            float[] xs = { -1f, 1f };  // left, right

            // y outer, z, x inner gives index = yi*4 + zi*2 + xi. 0 is Bottom Front Left, 1 Bottom
            // Front Right, 4 Top Front Left, 7 Top Back Right. Reordering renumbers every config
            // entry, and SnapMarkers treats indices below 8 as corners.
            for (int yi = 0; yi < 2; yi++)
            {
                for (int zi = 0; zi < 2; zi++)
                {
                    for (int xi = 0; xi < 2; xi++)
                    {
                        string h = ys[yi] < 0f ? "Bottom" : "Top";
                        string d = zs[zi] > 0f ? "Front" : "Back";
                        string s = xs[xi] < 0f ? "Left" : "Right";
                        list.Add(Make(h + " " + d + " " + s, new Vector3(xs[xi], ys[yi], zs[zi])));
                    }
                }
            }

            // Face centres: bottom/top/back/front/left/right.
            list.Add(Make("Bottom Center", new Vector3(0f, -1f, 0f)));
            list.Add(Make("Top Center", new Vector3(0f, 1f, 0f)));
            list.Add(Make("Back Center", new Vector3(0f, 0f, -1f)));
            list.Add(Make("Front Center", new Vector3(0f, 0f, 1f)));
            list.Add(Make("Left Center", new Vector3(-1f, 0f, 0f)));
            list.Add(Make("Right Center", new Vector3(1f, 0f, 0f)));

            // Face centres take indices 8 to 13: bottom, top, back, front, left, right.
            return list.ToArray();
        }

        private static SnapDef Make(string english, Vector3 factor)
        {
            return new SnapDef
            {
                EnglishName = english,
                TokenKey = "chestsnap_" + english.ToLowerInvariant().Replace(' ', '_'),
                Factor = factor
            };
        }

        /// <summary>Index of a point parsed from its GameObject name, or -1.</summary>
        public static int IndexOfObjectName(string objectName)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                if (string.Equals(Points[i].ObjectName, objectName, System.StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts "p1".."p14" (1-based, the primary form) or an English name such as
        /// "Top Front Left" / "Top_Front_Left" (case-insensitive).
        /// </summary>
        public static bool TryFindPoint(string key, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string k = key.Trim();

            int ordinal;
            // "14" and "p14" both give index 13. A lone "p" falls through to name matching and
            // fails. "p0" and "p15" are rejected.
            string number = k.Length > 1 && (k[0] == 'p' || k[0] == 'P') ? k.Substring(1) : k;
            if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out ordinal))
            {
                if (ordinal < 1 || ordinal > Points.Length)
                {
                    return false;
                }
                index = ordinal - 1;
                return true;
            }

            // Spaces and hyphens both become underscores, so "top-front-left" also finds index 4.
            string normalized = k.Replace(' ', '_').Replace('-', '_');
            for (int i = 0; i < Points.Length; i++)
            {
                string engName = Points[i].EnglishName.Replace(' ', '_');
                if (string.Equals(engName, normalized, System.StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }
    }
}
