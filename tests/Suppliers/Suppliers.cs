/*
 * Registers three BepInEx plugins with these GUIDs and no behaviour of their own, so they show up
 * as loaded.
 */
using BepInEx;

namespace Suppliers
{
    [BepInPlugin("custom.BossSuperArmor", "BossSuperArmor", "1.0.0")]
    public class BossSuperArmor : BaseUnityPlugin { }

    [BepInPlugin("custom.StageMountainShrines", "StageMountainShrines", "1.0.0")]
    public class StageMountainShrines : BaseUnityPlugin { }

    [BepInPlugin("custom.MiscellaneousBuffs", "MiscellaneousBuffs", "1.0.0")]
    public class MiscellaneousBuffs : BaseUnityPlugin { }
}
