// The loader's and the game's part, shared by the example and the tests: builds a small game world
// from the stand-ins (two stars, four planets, stations on two of them, a player with lenses, the
// star map and two control-panel entries), loads the plug-in as BepInEx does (create it, run Awake,
// fire LDBTool's data-add step) and steps frames the way the game's loop calls into it.
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;

namespace StationTeleport.Example
{
    public sealed class GameHost
    {
        /// <summary>
        /// Item id of the lenses the player starts with and that Lenses counts. BuildTables does
        /// not register it, so Program's LDB lookup of this id finds it only if the plug-in adds it
        /// during LDBTool's data-add step.
        /// </summary>
        public const int LensId = 8250;
        public readonly StarData Sol, Alpha;
        public readonly PlanetData Home, Gas, Frontier, Ice;
        public readonly Player Player;
        public readonly UIStarmap Starmap;
        public readonly UIControlPanelStationEntry HomeEntry, FrontierEntry;
        public readonly BaseUnityPlugin Plugin;

        /// <summary>
        /// The order matters: GameMain.data and the universe simulator must exist before Home
        /// loads, and the star map and entries must exist before the plug-in's Awake. With lenses =
        /// 3, the package holds 3 of LensId.
        /// </summary>
        public GameHost(int lenses)
        {
            BuildTables();
            Sol = new StarData { id = 1, displayName = "Sol" };
            Alpha = new StarData { id = 2, displayName = "Alpha" };
            // The last argument is the planet's universe position. Sol's planets sit 5000 apart,
            // and Alpha's are about 900000 away, so Frontier counts as another star system.
            Home = NewPlanet(Sol, 101, 0, "Home", EPlanetType.Ocean, new VectorLF3(1000, 0, 0));
            Gas = NewPlanet(Sol, 102, 1, "Gas", EPlanetType.Gas, new VectorLF3(6000, 0, 0));
            Frontier = NewPlanet(Alpha, 201, 0, "Frontier", EPlanetType.Desert, new VectorLF3(900000, 0, 0));
            Ice = NewPlanet(Alpha, 202, 1, "Ice", EPlanetType.Ice, new VectorLF3(905000, 0, 0));
            Sol.planets = new[] { Home, Gas };
            Alpha.planets = new[] { Frontier, Ice };
            // Home: a belt (no station) at entity 1 and a station at entity 2; Frontier: a station at entity 1.
            Home.factory = new PlanetFactory { entityPool = new[] { new EntityData(), new EntityData { id = 1, pos = new Vector3(0, 0, 200) }, new EntityData { id = 2, stationId = 1, pos = new Vector3(0, 0, 200) } } };
            Frontier.factory = new PlanetFactory { entityPool = new[] { new EntityData(), new EntityData { id = 1, stationId = 1, pos = new Vector3(200, 0, 0) } } };

            Player = new Player();
            Player.package.AddItem(LensId, lenses, 0, out _);
            // Player must already be assigned, because GameData.mainPlayer is read by
            // DetermineRelative and GameMain.mainPlayer.
            GameMain.data = new GameData { galaxy = new GalaxyData { stars = new[] { Sol, Alpha } }, mainPlayer = Player };
            // Marks the tech registered in BuildTables as unlocked, with hashUploaded equal to its
            // HashNeeded of 1200000.
            GameMain.data.history.techStates[1608] = new TechState(true, 1, 1, 1200000, 1200000, 10);
            GameMain.universeSimulator = new GameObject("Universe").AddComponent<UniverseSimulator>();
            // ArriveStar has to come first. ModelingStep reports Home's new simulator only if
            // Home.star equals GameMain.localStar, and SetLocalStar has to run before the load so
            // that planetSimulators exists.
            GameMain.data.ArriveStar(Sol);
            GameMain.universeSimulator.SetLocalStar(Sol);
            Home.Load();
            while (!Home.loaded) Step(1);
            GameMain.data.ArrivePlanet(Home);
            // Home's default realRadius and surfaceHeight are both 200, so y = 201 puts the player
            // one unit above the ground. uPosition then becomes (1000, 201, 0).
            Player.transform.localPosition = new Vector3(0, 201, 0);
            Player.uPosition = Home.uPosition + (VectorLF3)Player.transform.localPosition;

            // On a second GameHost this reuses the existing root and star map, and the new entries
            // are added beside the old ones.
            UIRoot root = BuildUi();
            Starmap = root.uiGame.starmap;
            HomeEntry = NewEntry(root, "entry-home");
            FrontierEntry = NewEntry(root, "entry-frontier");

            // The loader: create the plug-in, run Awake, then LDBTool's data-add step.
            Plugin = new Plugin();
            // Plugin is still null while Invoke runs. The call sees it assigned only because the
            // assignment completes first.
            Invoke("Awake");
            LDBTool.FireDataAdd();
            // The control panel binds its entries to stations when it shows them.
            HomeEntry.SetTarget(new ControlPanelTarget(Home.id, 2));
            FrontierEntry.SetTarget(new ControlPanelTarget(Frontier.id, 1));
        }

        public int Lenses => Player.package.GetItemCount(LensId);

        /// <summary>
        /// The message must be a non-public instance method declared on Plugin. GetMethod gives
        /// null for any other name.
        /// </summary>
        public void Invoke(string unityMessage) =>
            typeof(Plugin).GetMethod(unityMessage, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);

        /// <summary>Runs game frames: the clock, the modelling thread, the star map, the animator, then the plug-in's Update.</summary>
        public void Step(int frames, float dt = 1f / 60f)
        {
            // Each frame runs in the game's order: clock, modelling, star map, animator, plug-in,
            // input reset.
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                Time.deltaTime = Time.unscaledDeltaTime = dt;
                Time.realtimeSinceStartup += dt;
                PlanetModelingManager.ModelingStep();
                // The star map refreshes only while it is open, and before the plug-in's Update,
                // so a star-map press sees one refresh first.
                if (Starmap != null && Starmap.active) Starmap.UpdateCursorView();
                // miningWeight eases toward 0 at 4 per second. At dt = 1/60 it falls 1/15 per
                // frame, so a weight of 1 left alone reaches 0 after 15 frames.
                Player.animator.CalculateSkillWeights();
                if (Plugin != null) Invoke("Update");
                // Keys marked down before a Step are seen by exactly one plug-in Update.
                Input.keysDownThisFrame.Clear();
            }
        }

        /// <summary>
        /// Single throws unless the entry has exactly one button named station-teleport-button.
        /// Inactive buttons are searched too.
        /// </summary>
        public void PressStation(UIControlPanelStationEntry entry) =>
            entry.GetComponentsInChildren<Button>(true).Single(b => b.gameObject.name == "station-teleport-button").onClick.Invoke();

        /// <summary>Opens the star map on a planet, lets it refresh, and clicks its fast-travel button.</summary>
        public void PressStarmap(PlanetData planet)
        {
            UIRoot.instance.uiGame.OpenStarmap();
            Starmap.focusPlanet = new UIStarmapPlanet { planet = planet };
            // This one frame lets UpdateCursorView and the plug-in's Update act on the focused
            // planet. OnPointerClick fires only if the button is then active and interactable;
            // BuildUi leaves it inactive.
            Step(1);
            Starmap.fastTravelButton.OnPointerClick();
        }

        private static PlanetData NewPlanet(StarData star, int id, int index, string name, EPlanetType type, VectorLF3 uPos) =>
            new PlanetData { id = id, index = index, displayName = name, star = star, type = type, uPosition = uPos };

        /// <summary>
        /// The early return keeps tables from a previous host, including anything the plug-in
        /// appended. Items get their array position as index. Names pass through
        /// Localization.Translate, which returns an unregistered key unchanged.
        /// </summary>
        private static void BuildTables()
        {
            if (LDB.items.dataArray.Length > 0) return;
            LDB.items.Init(new[]
            {
                new ItemProto { ID = 1210, Name = "空间翘曲器" }, new ItemProto { ID = 1211, Name = "黑雾引力透镜" },
                new ItemProto { ID = 6004, Name = "引力矩阵" }, new ItemProto { ID = 6005, Name = "宇宙矩阵" },
            });
            LDB.recipes.Init(new[] { new RecipeProto { ID = 78, Name = "空间翘曲器", Results = new[] { 1210 } } });
            LDB.techs.Init(new[] { new TechProto { ID = 1608, Name = "空间翘曲器", UnlockRecipes = new[] { 78 }, Position = new Vector2(21, -13), HashNeeded = 1200000, Level = 1, IconPath = "Icons/Tech/1608" } });
            for (int i = 0; i < LDB.items.dataArray.Length; i++) LDB.items.dataArray[i].Preload(i);
            LDB.recipes.dataArray[0].Preload(0);
            LDB.techs.dataArray[0].Preload();
        }

        /// <summary>
        /// The overlay canvas gets a Text with a named font. UiKit.GameFont takes the first Text
        /// under UIRoot that has a font, so labels the plug-in creates pick this one up.
        /// </summary>
        private static UIRoot BuildUi()
        {
            if (UIRoot.instance != null) return UIRoot.instance;
            UIRoot root = new GameObject("UI Root").AddComponent<UIRoot>();
            UIRoot.instance = root;
            root.overlayCanvas = NewChild(root.transform, "Overlay Canvas").AddComponent<Canvas>();
            root.overlayCanvas.sortingOrder = 10;
            root.overlayCanvas.gameObject.AddComponent<Text>().font = new Font { name = "game-font" };
            root.uiGame = NewChild(root.overlayCanvas.transform, "Game UI").AddComponent<UIGame>();
            UIStarmap map = root.uiGame.starmap = NewChild(root.uiGame.transform, "Starmap").AddComponent<UIStarmap>();
            GameObject button = NewChild(map.transform, "fast-travel-button");
            map.fastTravelButton = button.AddComponent<UIButton>();
            map.fastTravelButton.button = button.AddComponent<Button>();
            NewChild(button.transform, "text").AddComponent<Text>().text = "快速移动";
            button.SetActive(false);
            // Hooks the game's own handler, which increments fastTravelCount whenever a click gets
            // through.
            map._OnCreate();
            return root;
        }

        private static UIControlPanelStationEntry NewEntry(UIRoot root, string name) =>
            NewChild(root.uiGame.transform, name).AddComponent<UIControlPanelStationEntry>();

        private static GameObject NewChild(Transform parent, string name)
        {
            // A RectTransform lets UI code cast transform to RectTransform. SetParent with false
            // keeps the local layout rather than the world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
