/*
 * Runs after each UniverseSimulator.SetPlanetSimulator call and hands the new planet simulator and
 * its planet to StationTeleport.OnPlanetSimulatorCreated.
 */
using HarmonyLib;

namespace StationTeleport
{
    [HarmonyPatch(typeof(UniverseSimulator), "SetPlanetSimulator")]
    internal static class PreloadHidePatch
    {
        private static void Postfix(PlanetSimulator sim, PlanetData planet)
        {
            StationTeleport.OnPlanetSimulatorCreated(sim, planet);
        }
    }
}
