// Stand-ins for the two optional fast-travel add-ons that Compat binds by reflection. Each is a
// plug-in type the host may register in Chainloader.PluginInfos under the add-on's GUID; its
// FastTravelPatches gate the trip on the add-on's unlock flag and charge one of its travel charges.
using BepInEx;

namespace StubAddOns
{
    /// <summary>One add-on's fast-travel state, shared by both stand-ins' FastTravelPatches.</summary>
    public class FastTravelState
    {
        public bool Unlocked = true;
        public int Charges;
        public bool TechUnlocked(bool sandbox) => sandbox || Unlocked;
        public bool Pay(bool sandbox)
        {
            if (sandbox) return true;
            if (!Unlocked || Charges <= 0) return false;
            Charges--;
            return true;
        }
    }
}

namespace ProjectGenesis
{
    public class GenesisBookPlugin : BaseUnityPlugin { }
}

namespace ProjectGenesis.Patches
{
    public static class FastTravelPatches
    {
        public static readonly StubAddOns.FastTravelState State = new StubAddOns.FastTravelState();
        public static bool IsFastTravelTechUnlocked(bool sandbox) => State.TechUnlocked(sandbox);
        public static bool IsFastTravelEnabled(bool sandbox) => State.Pay(sandbox);
    }
}

namespace ProjectOrbitalRing
{
    public class OrbitalRingPlugin : BaseUnityPlugin { }
}

namespace ProjectOrbitalRing.Patches.Logic
{
    public static class FastTravelPatches
    {
        public static readonly StubAddOns.FastTravelState State = new StubAddOns.FastTravelState();
        public static bool IsFastTravelTechUnlocked(bool sandbox) => State.TechUnlocked(sandbox);
        public static bool IsFastTravelEnabled(bool sandbox) => State.Pay(sandbox);
    }
}
