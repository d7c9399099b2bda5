using HarmonyLib;
using RoR2;
using RoR2.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Parry
{
    /// Runs for every body (networking replicates the buffs): swing + flash, the local key
    /// input, and the on-screen tint for the local player.
    public class ParryVisuals : MonoBehaviour
    {
        private CharacterBody body;
        private bool wasWindow, wasParried, invuln;
        private List<uint> swingIds;   // the activation setting can be a list of sounds (like the parry one)

        private void StopSwing()
        {
            if (swingIds == null) return;
            // Zero ids are skipped, and a failure on one id doesn't stop the rest.
            foreach (uint id in swingIds) { try { if (id != 0u) AkStop.Stop(id); } catch { } }
            swingIds = null;
        }

        // Don't leave the activation swing ringing past the effect's end (or if the body goes away mid-window):
        private void OnDestroy()
        {
            StopSwing();
            StopLaser();
        }

        // Plays the False Son laser's attack and loop sounds for a configured time, then stops them.
        private List<uint> laserIds;
        private string laserStop;   // the laser's stop-loop sound, played once on stop
        private Coroutine laserRun;   // the running laser, cancelled when a new parry starts another

        private IEnumerator FalseSonLaser()
        {
            // Starting again stops the previous run's sounds first.
            StopLaser();
            laserIds = new List<uint>();
            try
            {
                string a = EntityStates.FalseSon.LaserFatherCharged.playAttackSoundString;
                string l = EntityStates.FalseSon.LaserFatherCharged.playLoopSoundString;
                laserStop = EntityStates.FalseSon.LaserFatherCharged.stopLoopSoundString;
                if (!string.IsNullOrEmpty(a)) laserIds.Add(Util.PlaySound(a, gameObject));
                if (!string.IsNullOrEmpty(l)) laserIds.Add(Util.PlaySound(l, gameObject));
            }
            catch (System.Exception e) { ParryPlugin.Log.LogWarning("False Son laser sound: " + e.Message); }

            // Waits at least 0.1 s whatever the setting.
            yield return new WaitForSeconds(Mathf.Max(0.1f, ParryPlugin.LaserSeconds.Value));
            StopLaser();
        }

        // Plays the laser's stop sound, then stops every laser sound still playing.
        private void StopLaser()
        {
            if (laserIds == null) return;
            try { if (!string.IsNullOrEmpty(laserStop)) Util.PlaySound(laserStop, gameObject); }
            catch { }
            foreach (uint id in laserIds) AkStop.Stop(id);
            laserIds = null;
        }

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private bool IsLocal()
        {
            try
            {
                foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList)
                    if (u != null && u.cachedBody == body) return true;
            }
            catch { }
            return false;
        }

        private static bool ChatOpen()
        {
            try
            {
                foreach (ChatBox c in FindObjectsOfType<ChatBox>())
                    if (c && c.showInput) return true;
            }
            catch { }
            return false;
        }

        private void Update()
        {
            try
            {
                // Only the local player's own body reacts, and not while chat input is open, so
                // typing the key in chat doesn't trigger.
                if (ParryPlugin.Has(body, ParryPlugin.ReadyBuff) && ParryPlugin.Pressed(ParryPlugin.Key.Value)
                    && IsLocal() && !ChatOpen())
                    ParryPlugin.Request(body);
            }
            catch { }

            // Sounds fire on transitions only, comparing against the previous frame's flags.
            bool w = ParryPlugin.Has(body, ParryPlugin.WindowBuff);
            bool p = ParryPlugin.Has(body, ParryPlugin.InvulnBuff) || ParryPlugin.Has(body, ParryPlugin.BoostBuff);
            if (w && !wasWindow) swingIds = ParryPlugin.PlayAll(ParryPlugin.ActivateSound.Value, gameObject, 1);
            if (!w && wasWindow && ParryPlugin.CutActivate.Value) StopSwing();  // window ended
            // Parried: with CutActivate set, the parry sound replaces the activation sound;
            // otherwise they overlap.
            if (p && !wasParried)
            {
                if (ParryPlugin.CutActivate.Value) StopSwing();
                ParryPlugin.PlayAll(ParryPlugin.ParrySound.Value, gameObject,
                    ParryPlugin.ParryRepeat.Value);
                // The null guard lets a missing setting count as no match.
                if ((ParryPlugin.ParrySound.Value ?? string.Empty).Contains("@falseson_laser"))
                {
                    if (laserRun != null) StopCoroutine(laserRun);
                    laserRun = StartCoroutine(FalseSonLaser());
                }
            }
            // Stored for the next frame's edge checks; OnGUI reads these too.
            wasWindow = w; wasParried = p; invuln = ParryPlugin.Has(body, ParryPlugin.InvulnBuff);
        }

        private static Texture2D tex;

        private void OnGUI()
        {
            // Tints only during the window or after a parry, and only on the local player's
            // screen.
            if ((!wasWindow && !wasParried) || !ParryPlugin.ScreenTint.Value || !IsLocal()) return;
            if (!tex)
            {
                // One shared white pixel, stretched and coloured through GUI.color.
                tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
            }
            Color prev = GUI.color;
            // Invincibility wins over the others; otherwise window or boost tint, clamped to 0–1.
            float a = Mathf.Clamp01(invuln ? ParryPlugin.InvulnTint.Value
                : (!wasParried ? ParryPlugin.WindowTint.Value : ParryPlugin.BoostTint.Value));
            GUI.color = new Color(0.25f, 1f, 0.3f, a);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex);
            // Restored so later GUI drawing isn't tinted.
            GUI.color = prev;
        }
    }
}
