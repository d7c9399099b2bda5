using System.Runtime.CompilerServices;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace Parry
{
    // Kept in its own non-inlined method so RiskOfOptions is only loaded when this is called.
    internal static class RiskOfOptionsCompat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Init()
        {
            ModSettingsManager.SetModDescription(
                "Press a key to open a short parry window; parrying an enemy hit grants brief invincibility and a damage boost.");
            // Only these two settings appear on the page; the others stay config-file only.
            ModSettingsManager.AddOption(new KeyBindOption(ParryPlugin.Key));
            ModSettingsManager.AddOption(new CheckBoxOption(ParryPlugin.ScreenTint));
        }
    }
}
