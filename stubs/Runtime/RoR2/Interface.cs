// Stand-in for the game's HUD and chat (RoR2.UI), its sound banks (RoR2.WwiseUtils) and the sound engine (AkSoundEngine, AkBankManager, AkBank).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class ChatBox : MonoBehaviour
    {
        public bool showInput;
    }

    /// <summary>One buff on the HUD; the stack count shows only for a buff that stacks, with more than one stack.</summary>
    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        public Text stackCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateIcon()
        {
            bool show = buffDef && buffDef.canStack && buffCount > 1;
            stackCount.gameObject.SetActive(show);
            stackCount.text = show ? "x" + buffCount : "";
        }
    }

    /// <summary>The HUD's row of buff icons for the local player's body, refreshed every frame.</summary>
    public class BuffDisplay : MonoBehaviour
    {
        private readonly List<BuffIcon> icons = new List<BuffIcon>();

        private void Update()
        {
            CharacterBody body = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault()?.cachedBody;
            var shown = new List<BuffDef>();
            for (int i = 0; body && i < BuffCatalog.buffCount; i++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (!def.isHidden && body.HasBuff(def)) shown.Add(def);
            }
            while (icons.Count < shown.Count)
            {
                var icon = new GameObject("BuffIcon").AddComponent<BuffIcon>();
                icon.transform.SetParent(transform);
                var text = new GameObject("StackCount").AddComponent<Text>();
                text.transform.SetParent(icon.transform);
                icon.stackCount = text;
                icons.Add(icon);
            }
            for (int i = 0; i < icons.Count; i++)
            {
                icons[i].gameObject.SetActive(i < shown.Count);
                if (i >= shown.Count) continue;
                icons[i].buffDef = shown[i];
                icons[i].buffCount = body.GetBuffCount(shown[i]);
                icons[i].UpdateIcon();
            }
        }
    }
}

namespace RoR2.WwiseUtils
{
    public class SoundbankLoader : MonoBehaviour
    {
        public string[] soundbankStrings;
    }
}

/// <summary>The sound engine: every posted event keeps playing until it is stopped.</summary>
public static class AkSoundEngine
{
    public static readonly Dictionary<uint, string> playing = new Dictionary<uint, string>();
    public static readonly List<string> posted = new List<string>();
    private static uint lastId;

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        playing[++lastId] = eventName;
        posted.Add(eventName);
        return lastId;
    }

    public static void StopPlayingID(uint playingId) => playing.Remove(playingId);
}

public static class AkBankManager
{
    public static readonly HashSet<string> loadedBanks = new HashSet<string>();

    public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank) => loadedBanks.Add(name);
}

public class AkBank : MonoBehaviour
{
    public class BankData
    {
        public string Name;
    }

    public BankData data;
}
