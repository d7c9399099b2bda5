/*
 * Keeps one parry phase per master and advances it by fixed time on the server. Open moves Ready
 * to Window, Parried jumps to Invuln, and FixedUpdate walks Invuln to Boost or straight to
 * Cooldown, then back to Ready. Each change goes through Apply, which mirrors the phase into one
 * buff per phase on the master's current body, so clients read the state only through buff counts.
 * OnNewBody resets a replacement body to Ready.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Parry
{
    /// Server-side state machine per body. Buffs give clients, UI and other mods one status
    /// surface to read.
    public class ParryState : MonoBehaviour
    {
        public enum Phase { Ready, Window, Invuln, Boost, Cooldown }
        public Phase phase = Phase.Ready;

        /// <summary>
        /// phaseEnd is the deadline of the current phase, while boostEnd is only read during Invuln
        /// and Boost.
        /// </summary>
        private float phaseEnd;
        private float boostEnd;
        private CharacterMaster master;

        private void Awake() { master = GetComponent<CharacterMaster>(); }

        public void OnNewBody(CharacterBody body)
        {
            phase = Phase.Ready;
            Apply(body);
        }

        private CharacterBody Body() { return master ? master.GetBody() : null; }

        public void Open()
        {
            CharacterBody b = Body();
            if (!b || phase != Phase.Ready || !b.healthComponent || !b.healthComponent.alive) return;
            phase = Phase.Window;
            // The window length is clamped to at least 0.05 seconds, so a zero or negative setting
            // still opens a window.
            phaseEnd = Time.fixedTime + Mathf.Max(0.05f, ParryPlugin.WindowTime.Value);
            Apply(b);
        }

        public void Parried()
        {
            CharacterBody b = Body();
            if (!b) return;
            float inv = Mathf.Max(0f, ParryPlugin.InvulnTime.Value);
            phase = Phase.Invuln;
            phaseEnd = Time.fixedTime + inv;
            // Boost never ends before invulnerability. With InvulnTime 0.5 and BoostTime 2 at time
            // 10, Invuln ends at 10.5 and Boost at 12.
            boostEnd = Time.fixedTime + Mathf.Max(inv, ParryPlugin.BoostTime.Value);
            if (inv > 0f) b.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, inv);
            Apply(b);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float now = Time.fixedTime;
            switch (phase)
            {
                case Phase.Window: if (now >= phaseEnd) StartCooldown(now); break;
                case Phase.Invuln:
                    // If boostEnd has already passed, which happens when BoostTime is not above
                    // InvulnTime, Boost is skipped.
                    if (now >= phaseEnd) phase = now >= boostEnd ? Phase.Cooldown : Phase.Boost;
                    if (phase == Phase.Cooldown) StartCooldown(now);
                    break;
                case Phase.Boost: if (now >= boostEnd) StartCooldown(now); break;
                case Phase.Cooldown: if (now >= phaseEnd) phase = Phase.Ready; break;
            }
            CharacterBody b = Body();
            if (b) Apply(b);
        }

        private void StartCooldown(float now)
        {
            phase = Phase.Cooldown;
            phaseEnd = now + Mathf.Max(0f, ParryPlugin.CooldownTime.Value);
        }

        private void Apply(CharacterBody b)
        {
            if (!b || !NetworkServer.active) return;
            Set(b, ParryPlugin.ReadyBuff, phase == Phase.Ready ? 1 : 0);
            Set(b, ParryPlugin.WindowBuff, phase == Phase.Window ? 1 : 0);
            Set(b, ParryPlugin.InvulnBuff, phase == Phase.Invuln ? 1 : 0);
            Set(b, ParryPlugin.BoostBuff, phase == Phase.Boost ? 1 : 0);
            // Cooldown's count is the whole seconds remaining.
            Set(b, ParryPlugin.CooldownBuff,
                phase == Phase.Cooldown ? Mathf.Max(1, Mathf.CeilToInt(phaseEnd - Time.fixedTime)) : 0);
        }

        private static void Set(CharacterBody b, BuffDef d, int n)
        {
            // Buffs that were never registered are skipped. Otherwise stacks are added or removed
            // one at a time until the count equals n.
            if (!d || d.buffIndex == BuffIndex.None) return;
            int c = b.GetBuffCount(d);
            while (c < n) { b.AddBuff(d); c++; }
            while (c > n) { b.RemoveBuff(d); c--; }
        }
    }
}
