using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidGuns.Content
{
    // Registered checks that say whether a line between two points passes out of a contained
    // space. A check receives a world point and answers:
    //   true  - inside a contained space
    //   false - clearly outside it
    //   null  - no opinion
    // A line is blocked when some check puts its start inside and its end outside.
    internal static class Containment
    {
        static readonly List<Func<Vector3, bool?>> checks = new List<Func<Vector3, bool?>>();

        public static void Add(Func<Vector3, bool?> check)
        {
            // Null and already registered checks are ignored.
            if (check != null && !checks.Contains(check)) checks.Add(check);
        }

        public static void Remove(Func<Vector3, bool?> check) => checks.Remove(check);

        public static bool Blocks(Vector3 from, Vector3 to)
        {
            // With no checks or a near-zero-length line, nothing blocks.
            if (checks.Count == 0 || (from - to).sqrMagnitude < 1e-8f) return false;
            // Iterating backwards lets a failing check be removed mid-loop.
            for (int i = checks.Count - 1; i >= 0; i--) {
                bool? a, b;
                try { a = checks[i](from); b = checks[i](to); }
                catch (Exception ex) {
                    // A bad check never gets to speak for anyone again.
                    Plugin.Log.LogWarning("Containment check failed and was dropped: " + ex.Message);
                    checks.RemoveAt(i);
                    continue;
                }
                // A null on either end counts as no opinion and does not block.
                if (a == true && b == false) return true;
            }
            return false;
        }
    }
}
