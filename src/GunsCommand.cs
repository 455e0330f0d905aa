/*
 * Handles the "/guns" chat command. Execute lowercases and splits the arguments, switches on the
 * first word, and hands the rest to local helpers or other VoidGuns classes. Each helper returns a
 * string, which is echoed back to chat. The hold, angle, rhand and lhand words write Vector3
 * config entries on whichever gun definition Tuned picks, then save the config at once. Give
 * spawns a networked gun object in front of the local player's view, and only on the master
 * client. Numbers are parsed and printed with invariant culture, so a dot is always the decimal
 * separator.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using VoidManager.Chat.Router;
using VoidManager.Utilities;
using VoidGuns.Content;

namespace VoidGuns
{
    /// <summary>
    /// /guns give [pistol...] (the host spawns a gun in front of you), /guns hold|angle|rhand|lhand|pose|debug.
    /// </summary>
    public class GunsCommand : ChatCommand
    {
        public override string[] CommandAliases() => new[] { "guns" };

        public override string Description() =>
            "Void Guns: give [pistol|rifle|sniper] (host), encounters reset, enemy [sentry|leaper|target] [count], enemy clear, ambush (host), unlock [on|off] (host), loot, shield medium|heavy|fill|off,pvp maps|arena|spawn|spawns|tp|unspawn, hold x y z, angle x y z, rhand x y z [rx ry rz], lhand x y z [rx ry rz], pose, debug";

        public override string[] UsageExamples() => new[] { "/guns give", "/guns give rifle", "/guns give sniper", "/guns encounters reset", "/guns enemy", "/guns enemy sentry 3", "/guns enemy leaper 2", "/guns enemy target", "/guns ambush", "/guns enemy clear", "/guns shield medium", "/guns shield heavy", "/guns hold 0.15 0 0", "/guns angle 0 0 0", "/guns rhand 0.01 -0.07 -0.06", "/guns rhand 0.01 -0.07 -0.06 0 90 0", "/guns pose", "/guns debug" };

        public override void Execute(string arguments)
        {
            // Null arguments become an empty string, so parts is empty and cmd is empty, which
            // reaches the default branch and prints the usage line.
            var raw = (arguments ?? string.Empty).Trim();
            // Empty entries are removed, so repeated spaces such as "hold  0.1 0 0" still put the
            // first number at parts[1].
            var parts = raw.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var cmd = parts.Length > 0 ? parts[0] : string.Empty;
            switch (cmd)
            {
                case "give":
                    Messaging.Echo("/guns give: " + Give(parts.Length > 1 ? parts[1] : null), true);
                    return;
                case "encounters":
                    // Only an exact "reset" as the second word calls Encounters.Reset; anything
                    // else just echoes the hint text.
                    Messaging.Echo("/guns encounters: " + (parts.Length > 1 && parts[1] == "reset" ? Encounters.Reset() : "use \"/guns encounters reset\" so stations can be defended again"), true);
                    return;
                case "enemy":
                    // The echo prefix rebuilds the lowercased words, e.g. "/guns enemy leaper 2: "
                    // followed by the spawn result.
                    Messaging.Echo("/guns " + string.Join(" ", parts) + ": " + EnemyCommand(parts), true);
                    return;
                case "pvp":
                    Messaging.Echo("/guns pvp: " + PvpMaps.Command(parts), true);
                    return;
                case "unlock":
                    Messaging.Echo("/guns unlock: " + GunsUnlocks.Command(parts.Length > 1 ? parts[1] : null), true);
                    return;
                case "shield":
                    Messaging.Echo("/guns shield: " + PersonalShield.Command(parts.Length > 1 ? parts[1] : null), true);
                    return;
                case "loot":
                    Messaging.Echo("/guns loot: " + GunsLoot.Coverage(), true);
                    return;
                case "ambush":
                    Messaging.Echo("/guns ambush: " + EvaAmbush.Force(), true);
                    return;
                // A null rotation entry means Set reads only one vector, so extra numbers after x
                // y z are ignored for hold and angle.
                case "hold":   Set(cmd, parts, Tuned.HoldOffsetAdjust, null); return;
                case "angle":  Set(cmd, parts, Tuned.HoldAngle, null); return;
                case "rhand":  Set(cmd, parts, Tuned.RightHandPosition, Tuned.RightHandRotation); return;
                case "lhand":  Set(cmd, parts, Tuned.LeftHandPosition, Tuned.LeftHandRotation); return;
                case "pose":
                {
                    var d = Tuned;
                    // Values come from Tuned, so the output differs depending on whether the local
                    // player is holding a gun.
                    Messaging.Echo("/guns pose (" + d.Name + "): hold " + Format(d.HoldOffsetAdjust.Value) + " | angle " + Format(d.HoldAngle.Value) + " | rhand " + Format(d.RightHandPosition.Value) + " " + Format(d.RightHandRotation.Value) + " | lhand " + Format(d.LeftHandPosition.Value) + " " + Format(d.LeftHandRotation.Value), true);
                    return;
                }
                case "debug":
                    // The flipped flag is saved straight away, so the new state persists across
                    // sessions.
                    Plugin.DebugShots.Value = !Plugin.DebugShots.Value;
                    Plugin.Instance.Config.Save();
                    Messaging.Echo("/guns debug: shot logging " + (Plugin.DebugShots.Value ? "ON (see the BepInEx log)" : "OFF"), true);
                    return;
                default:
                    Messaging.Echo("/guns give [pistol|rifle|sniper] | encounters reset | enemy [sentry|leaper|target] [count] | enemy clear | ambush | unlock [on|off] | loot | pvp ... | hold x y z | angle x y z | rhand x y z [rx ry rz] | lhand x y z [rx ry rz] | pose | debug (settings: F5 > Void Guns)", true);
                    return;
            }
        }

        static string EnemyCommand(string[] parts)
        {
            // "clear" is tested before the kind mapping; otherwise it would match no prefix and
            // spawn an EyeDrone.
            if (parts.Length > 1 && parts[1] == "clear") return Enemies.ClearAll();

            var kind = parts.Length > 1 ? parts[1] : "";
            // Prefixes are tested in order, so a word matching none of them, or an empty one,
            // falls through to EyeDrone; "target" and "dummy" are checked first.
            var key = kind.StartsWith("target") || kind.StartsWith("dummy") ? EnemyKind.Sentry : kind.StartsWith("leap") || kind.StartsWith("quad") || kind.StartsWith("walker") ? EnemyKind.QuadShell : kind.StartsWith("titan") || kind.StartsWith("trilo") || kind.StartsWith("big") ? EnemyKind.Titan : kind.StartsWith("troop") || kind.StartsWith("human") || kind.StartsWith("soldier") ? EnemyKind.Trooper : EnemyKind.EyeDrone;
            // Every word is tried as an integer and the last one that parses wins, e.g. "enemy
            // leaper 3 5" gives 5; the value is passed on unchanged, including zero or negatives.
            var count = 1;
            foreach (var p in parts) if (int.TryParse(p, out var n)) count = n;
            return Enemies.SpawnInFront(key, count);
        }

        static void Set(string name, string[] parts, ConfigEntry<Vector3> position, ConfigEntry<Vector3> rotation)
        {
            // Three floats are needed starting at parts[1]; if they are missing or malformed, the
            // current values are echoed as a hint and nothing changes.
            if (!TryParseVector(parts, 1, out var v))
            {
                var shown = Format(position.Value) + (rotation != null ? " " + Format(rotation.Value) : "");
                Messaging.Echo("/guns " + name + " x y z" + (rotation != null ? " [rx ry rz]" : "") + " (now " + shown + ")", true);
                return;
            }
            // The position is stored even when the rotation parse below fails, so a partial
            // command still updates position.
            position.Value = v;
            var msg = "/guns " + name + " set to " + Format(v);
            // Rotation reads parts[4..6], e.g. "rhand 0.01 -0.07 -0.06 0 90 0" sets position
            // (0.01, -0.07, -0.06) and rotation (0, 90, 0).
            if (rotation != null && TryParseVector(parts, 4, out var r))
            {
                rotation.Value = r;
                msg += ", rotation " + Format(r);
            }
            // The config is saved only after both assignments, so one write covers position and
            // rotation.
            Plugin.Instance.Config.Save();
            Messaging.Echo(msg, true);
        }

        /// <summary>
        /// Prints up to three decimals with trailing zeros dropped, e.g. (0.15, 0, 0) becomes "0.15
        /// 0 0".
        /// </summary>
        static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", v.x, v.y, v.z);

        static bool TryParseVector(string[] parts, int start, out Vector3 value)
        {
            // The out value must be assigned before its fields can be used as out targets; on
            // failure it may hold partly parsed components, and callers use it only when the
            // method returns true.
            value = default;
            // The length check comes first, so the short-circuit keeps the index reads in range.
            return parts.Length >= start + 3
                && float.TryParse(parts[start], NumberStyles.Float, CultureInfo.InvariantCulture, out value.x)
                && float.TryParse(parts[start + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value.y)
                && float.TryParse(parts[start + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out value.z);
        }

        /// <summary>The definition /guns hold or angle or pose should adjust - the gun in hand if we're holding one.</summary>
        static GunDef Tuned => Blaster.HeldLocal != null ? Blaster.HeldLocal.Def : Content.GunDefs.Point;

        internal static string Give(string which = null)
        {
            // Non-hosts get "host only" back and nothing is spawned.
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                return "host only";
            }
            // Prefixes are tried top to bottom and the first match wins; null, or a word matching
            // none of them, such as "pistol", falls through to GunDefs.Point.
            var def =
                which != null && (which.StartsWith("revolver") || which.StartsWith("kinetic") || which.StartsWith("bulwark") || which.StartsWith("confessor") || which.StartsWith("six")) ? Content.GunDefs.Revolver
                : which != null && (which.StartsWith("rampart") || which.StartsWith("litany") || which.StartsWith("ar6") || which.StartsWith("krifle") || which.StartsWith("k-rifle")) ? Content.GunDefs.RifleKinetic
                : which != null && (which.StartsWith("verdict") || which.StartsWith("benediction") || which.StartsWith("lance") || which.StartsWith("ksniper") || which.StartsWith("k-sniper")) ? Content.GunDefs.SniperKinetic
                : which != null && (which.StartsWith("rifle") || which.StartsWith("challenger") || which.StartsWith("ar4") || which.StartsWith("pdr") || which.StartsWith("shuriken")) ? Content.GunDefs.Rifle
                : which != null && (which.StartsWith("sniper") || which.StartsWith("longshot") || which.StartsWith("recuser") || which.StartsWith("longbow")) ? Content.GunDefs.Sniper
                : which != null && (which.StartsWith("grenade") || which.StartsWith("pulse") || which.StartsWith("nade")) ? Content.GunDefs.Grenade
                : Content.GunDefs.Point;
            // A null Template means the definition never got a spawnable object, so the spawn is
            // refused with a pointer to the log.
            if (def.Template == null)
            {
                return "the " + def.Name + " isn't registered (see the BepInEx log)";
            }
            var player = CG.Game.Player.LocalPlayer.Instance;
            if (player == null)
            {
                return "no player";
            }
            // The camera transform is preferred so the gun lands where the player is looking;
            // without it the body transform is used.
            var head = player.CamControl != null ? player.CamControl.transform : player.transform;
            // The spot is 1.5 units ahead along the forward vector, e.g. a camera at (0, 2, 0)
            // facing +z gives (0, 2, 1.5).
            var spot = head.position + head.forward * 1.5f;
            // The object is created by the definition's Guid and rotated to face along the view
            // direction.
            CG.Network.ObjectFactory.InstantiateSpaceObjectByGUID(def.Guid, spot, Quaternion.LookRotation(head.forward), null);
            return def.Name + " spawned in front of you";
        }
    }
}
