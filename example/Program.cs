// Runs the plug-in the way the game does and presses its buttons, printing what each press changed.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace StationTeleport.Example
{
    public static class Program
    {
        private static GameHost _host;
        /// <summary>
        /// The number of UIRealtimeTip entries already printed, so each Report prints only the tips
        /// raised since the previous one.
        /// </summary>
        private static int _tips;

        public static void Main()
        {
            // The Genesis add-on is listed by the loader but its plug-in is created only later.
            var genesis = new PluginInfo();
            // This is registered before GameHost runs Awake, so the plug-in sees the add-on's GUID
            // listed while its Instance is still null.
            Chainloader.PluginInfos["org.LoShin.GenesisBook"] = genesis;

            // The host starts with 3 lenses and runs 60 frames before the first report.
            _host = new GameHost(3);
            _host.Step(60);
            ItemProto lens = LDB.items.Select(GameHost.LensId);
            // Recipe 360 and tech 1997 are not in BuildTables, so this line shows what the plug-in
            // added at load.
            Console.WriteLine($"== loaded: item {lens.ID} \"{lens.name}\", recipe 360 \"{LDB.recipes.Select(360).name}\", tech 1997 \"{LDB.techs.Select(1997).name}\", tech state {GameMain.history.techStates.ContainsKey(1997)}");
            Report("start");

            _host.PressStation(_host.HomeEntry);
            Report("station list: station on this planet");

            _host.PressStation(_host.FrontierEntry);
            _host.Step(20);
            Console.WriteLine($"   portal phase: channeling pose weight {_host.Player.animator.miningWeight:0.00}");
            _host.Step(100);
            Report("station list: station on another planet, through the portal");

            _host.PressStarmap(_host.Gas);
            Console.WriteLine($"   star-map button label: \"{_host.Starmap.fastTravelButton.GetComponentsInChildren<UnityEngine.UI.Text>(true)[0].text}\"");
            _host.Step(120);
            Report("star map: planet teleport");

            _host.PressStation(_host.HomeEntry);
            Report("station list with no lens left");

            genesis.Instance = new ProjectGenesis.GenesisBookPlugin();
            ProjectGenesis.Patches.FastTravelPatches.State.Charges = 1;
            _host.PressStarmap(_host.Frontier);
            _host.Step(120);
            Report("star map with the Genesis add-on (it pays)");
            Console.WriteLine($"   add-on charges left: {ProjectGenesis.Patches.FastTravelPatches.State.Charges}");
        }

        private static void Report(string what)
        {
            Player p = _host.Player;
            // The location comes from GameMain.localStar and localPlanet, so it reflects whatever
            // the plug-in switched them to.
            Console.WriteLine($"== {what}: {GameMain.localStar.displayName} · {GameMain.localPlanet.displayName} at {p.transform.localPosition} ({p.movementState}), lenses {_host.Lenses}");
            foreach (string tip in UIRealtimeTip.shown.Skip(_tips)) Console.WriteLine("   tip: " + tip);
            _tips = UIRealtimeTip.shown.Count;
        }
    }
}
