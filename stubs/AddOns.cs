// Stand-ins for the two optional fast-travel add-ons that Compat binds by reflection. Each is a
// plug-in type the host may register in Chainloader.PluginInfos under the add-on's GUID; its
// FastTravelPatches gate the trip on the add-on's unlock flag and charge one of its travel charges.
using BepInEx;

namespace ProjectGenesis
{
    public class GenesisBookPlugin : BaseUnityPlugin { }
}

namespace ProjectGenesis.Patches
{
    public static class FastTravelPatches
    {
        public static bool Unlocked = true;
        public static int Charges;
        public static bool IsFastTravelTechUnlocked(bool sandbox) => sandbox || Unlocked;
        public static bool IsFastTravelEnabled(bool sandbox)
        {
            if (sandbox) return true;
            if (!Unlocked || Charges <= 0) return false;
            Charges--;
            return true;
        }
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
        public static bool Unlocked = true;
        public static int Charges;
        public static bool IsFastTravelTechUnlocked(bool sandbox) => sandbox || Unlocked;
        public static bool IsFastTravelEnabled(bool sandbox)
        {
            if (sandbox) return true;
            if (!Unlocked || Charges <= 0) return false;
            Charges--;
            return true;
        }
    }
}
