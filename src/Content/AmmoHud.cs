/*
 * Draws the bottom-right weapon readout for the locally held blaster. It shows a charge bar in
 * charged mode, magazine over reserve or charge over capacity, the gun's name, and one status
 * line. DrawGrenade shows the holstered grenade's cooldown or ready prompt. That prompt moves left
 * and down when a gun readout is present, so the two don't overlap. Both use Shadowed for their
 * text, and every size is scaled by screen height over 1080.
 */
using System;
using CG.Game.Player;
using FMOD.Studio;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using RuntimeAssets;
using Object = UnityEngine.Object;

namespace VoidGuns.Content
{
    /// <summary>Bottom-right readout for the held gun: magazine over reserve or charge, reload state.</summary>
    internal static class AmmoHud
    {
        private static GUIStyle big, small, name, warn, grenadeStyle;

        public static void Draw()
        {
            // The Draw styles are created on the first Repaint. grenadeStyle is created separately
            // in DrawGrenade.
            if (Event.current.type == EventType.Repaint && big == null)
            {
                big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, fontStyle = FontStyle.Bold };
                name = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                warn = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
            }
            var gun = Blaster.HeldLocal;
            // Hidden while the cursor is unlocked or the scope is more than halfway in.
            if (gun == null || Event.current.type != EventType.Repaint || Cursor.lockState != CursorLockMode.Locked || ScopeView.Amount > 0.5f) return;
            float z = Screen.height / 1080f;
            big.fontSize = Mathf.RoundToInt(46f * z);
            small.fontSize = Mathf.RoundToInt(20f * z);
            name.fontSize = Mathf.RoundToInt(17f * z);
            warn.fontSize = Mathf.RoundToInt(15f * z);
            float right = Screen.width - 48f * z, bottom = Screen.height - 46f * z;
            bool gunCharged = GunCharger.Enabled.Value;
            float capacity = gun.Capacity;
            float charge = Mathf.Max(0f, gun.Charge);
            bool arenaAmmo = PvpMaps.Active;
            // Fill fraction, used only in charged mode outside an arena map. Example: charge 30 of
            // capacity 120 gives 0.25, which is not low because the test is strict. A charge of 29
            // gives about 0.24, which is low.
            float frac = gunCharged && !arenaAmmo ? Mathf.Clamp01(charge / capacity) : 1f;
            bool kinetic = gun.Def.Kinetic;
            // A kinetic gun is empty only with both magazine and reserve at zero. Any other gun is
            // empty when charged mode is on or it is thrown, it is outside an arena, and it has
            // less than 1 charge.
            bool empty = kinetic ? gun.Magazine <= 0 && gun.Reserve <= 0
                : (gunCharged || gun.Def.Thrown) && !arenaAmmo && charge < 1f;
            bool low = gunCharged && frac < 0.25f;
            Color textColor = empty ? new Color(1f, 0.3f, 0.25f)
                : low ? new Color(1f, 0.7f, 0.25f) : new Color(0.92f, 0.95f, 1f);
            var keep = GUI.color;

            // Charge bar.
            float pipW = 190f * z, pipH = 4f * z;
            var bar = new Rect(right - pipW, bottom, pipW, pipH);
            if (gunCharged)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), Texture2D.whiteTexture);
                // Shades from orange at a fraction of 0.1 or below to the tracer colour at 0.5 or
                // above. An empty gun uses the red text colour.
                var c = empty ? textColor : Color.Lerp(new Color(1f, 0.55f, 0.15f), Plugin.TracerColor.Value,
                    Mathf.InverseLerp(0.1f, 0.5f, frac));
                GUI.color = new Color(c.r, c.g, c.b, 0.95f);
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * frac, bar.height), Texture2D.whiteTexture);
            }

            // The numbers' baseline sits 60 scaled pixels above the bar.
            float capW = 70f * z, capTop = bottom - 6f * z - 54f * z;
            if (kinetic)
            {
                // Arena maps show an infinite reserve.
                string res = arenaAmmo ? "∞" : gun.Reserve.ToString();
                Shadowed(new Rect(right - capW, capTop, capW, 54f * z - 6f * z), "/ " + res, small, new Color(textColor.r, textColor.g, textColor.b, 0.75f), z);
                Shadowed(new Rect(right - capW - 200f * z, capTop, 200f * z, 54f * z), Mathf.Max(0, gun.Magazine).ToString(), big, gun.Magazine <= 0 ? new Color(1f, 0.45f, 0.3f) : textColor, z);
            }
            else if (gunCharged)
            {
                Shadowed(new Rect(right - capW, capTop, capW, 54f * z - 6f * z), arenaAmmo ? "/ ∞" : $"/ {Mathf.RoundToInt(capacity)}", small, new Color(textColor.r, textColor.g, textColor.b, 0.75f), z);
                Shadowed(new Rect(right - capW - 200f * z, capTop, 200f * z, 54f * z), arenaAmmo ? "∞" : Mathf.FloorToInt(charge).ToString(), big, textColor, z);
            }
            // The name sits above the numbers when they are drawn, otherwise just above the bottom
            // edge.
            float nameY = gunCharged || kinetic ? capTop : bottom - 6f * z;
            Shadowed(new Rect(right - 400f * z, nameY - 26f * z, 400f * z, 24f * z), gun.Def.Name.ToUpperInvariant(), name, new Color(0.92f, 0.95f, 1f, 0.85f), z);
            // Only one status line shows, in this order: reloading first, then a reload prompt
            // (empty magazine but reserve left), then the empty warning.
            if (kinetic && gun.Reloading)
                Shadowed(new Rect(right - 400f * z, nameY - 48f * z, 400f * z, 22f * z), "RELOADING", warn, new Color(1f, 0.85f, 0.4f, 0.95f), z);
            else if (kinetic && gun.Magazine <= 0 && !empty)
                Shadowed(new Rect(right - 400f * z, nameY - 48f * z, 400f * z, 22f * z), $"PRESS {Plugin.ReloadKey.Value} TO RELOAD", warn, new Color(1f, 0.85f, 0.4f, 0.95f), z);
            else if (empty)
            {
                float pulse = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));
                Shadowed(new Rect(right - 400f * z, nameY - 48f * z, 400f * z, 22f * z),
                    kinetic ? "NO AMMO: REFILL AT A GUN CHARGING STATION"
                        : gun.Def.Thrown ? "NO GRENADES: USE A GUN CHARGING STATION" : "NO CHARGE: USE A GUN CHARGING STATION", warn,
                    new Color(1f, 0.35f, 0.25f, pulse), z);
            }
            GUI.color = keep;
        }

        /// <summary>Holstered grenade status: cooldown while recharging, key prompt when ready.</summary>
        public static void DrawGrenade()
        {
            var def = Holster.Holstered;
            if (def == null || !def.Thrown || Event.current.type != EventType.Repaint || PvpEnd.Active || PvpHud.ScoreboardHeld
                || LocalPlayer.Instance == null || LocalPlayer.Instance.IsDead) return;
            float z = Screen.height / 1080f;
            if (grenadeStyle == null)
                grenadeStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
            grenadeStyle.fontSize = Mathf.RoundToInt(16f * z);
            float cooldownLeft = Holster.GrenadeCooldownLeft;
            // Rounded up, so 0.2 s left shows as "1 s" rather than "0 s".
            string text = cooldownLeft > 0f ? $"{def.Name.ToUpperInvariant()}  {Mathf.CeilToInt(cooldownLeft)} s"
                : $"{def.Name.ToUpperInvariant()}  READY [{Plugin.HolsterKey.Value}]";
            Color tint = Grenade.GlowColor;
            var col = cooldownLeft > 0f ? new Color(1f, 1f, 1f, 0.6f)
                : new Color(Mathf.Lerp(tint.r, 1f, 0.5f), Mathf.Lerp(tint.g, 1f, 0.5f), Mathf.Lerp(tint.b, 1f, 0.5f), 0.95f);
            var keep = GUI.color;
            bool gunHeld = Blaster.HeldLocal != null;
            // With a gun held, the prompt is pushed left of the charge bar and down near it.
            // Otherwise it sits higher, 142 scaled pixels from the bottom.
            float right = Screen.width - 48f * z - (gunHeld ? 205f * z : 0f);
            float bottom = gunHeld ? Screen.height - 46f * z - 9f * z : Screen.height - 142f * z;
            Shadowed(new Rect(right - 400f * z, bottom, 400f * z, 22f * z), text, grenadeStyle, col, z);
            GUI.color = keep;
        }

        private static void Shadowed(Rect rect, string content, GUIStyle style, Color color, float scale)
        {
            // The shadow offset is at least one pixel even on small screens.
            float px = Mathf.Max(1f, 2f * scale);
            GUI.color = new Color(0f, 0f, 0f, color.a * 0.6f);
            GUI.Label(new Rect(rect.x + px, rect.y + px, rect.width, rect.height), content, style);
            GUI.color = color;
            GUI.Label(rect, content, style);
        }
    }
}
