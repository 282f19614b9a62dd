// Plain stand-in for the test lab plug-in's arena builder (the lab is another plug-in that no
// registry serves): only what the clearArea and areaBusy test hooks reach. The routine BuildAt
// returns clears the placed pieces within the radius of the centre, one a frame, and keeps Busy
// true while it runs. The player and the ground carry no Piece and stay; so does a held ghost,
// whose network view is not valid.
using System.Collections;
using UnityEngine;

namespace DrakesTestLab.Bootstrap
{
    public static class ArenaBuilder
    {
        public static bool Busy { get; private set; }

        // The hooks pass false, false, null and 0 for the lab's other options; this stand-in only clears.
        public static IEnumerator BuildAt(Vector3 center, bool option1, bool option2, float radius, object option3, float option4)
        {
            Busy = true;
            foreach (var piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Vector3.Distance(piece.transform.position, center) > radius) continue;
                Object.Destroy(piece.gameObject);
                yield return null;
            }
            Busy = false;
        }
    }
}
