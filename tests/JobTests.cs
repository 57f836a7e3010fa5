// One test a job, through the plug-in as the loader and the game join it.
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Genesis = ProjectGenesis.Patches.FastTravelPatches;

namespace StationTeleport.Tests
{
    /// <summary>
    /// xUnit builds a new fixture for each test, so each test starts with a new GameHost holding
    /// three lenses. Dispose calls OnDestroy after the test, so any test that unloads the plug-in
    /// must load it again before it ends.
    /// </summary>
    public class JobTests : HostFixture
    {
        [Fact]
        public void Load_AwakePatchesAndRegisters_OnDestroyUnpatches()
        {
            // Registration is read by reflection through PluginStatic, and the Harmony check
            // matches the patched method by name only.
            Assert.True((bool)PluginStatic("Protos", "Registered"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "CalculateSkillWeights");
            Assert.Single(Host.HomeEntry.GetComponentsInChildren<Button>(true));

            // The starmap button is shown by the plug-in's per-frame code, so one Step after
            // focusing a planet is enough to see it.
            UIRoot.instance.uiGame.OpenStarmap();
            Host.Starmap.focusPlanet = new UIStarmapPlanet { planet = Host.Frontier };
            Host.Step(1);
            Assert.True(Host.Starmap.fastTravelButton.gameObject.activeSelf);
            // The button is hidden by hand before unloading, so if it is still hidden after the
            // next Step, nothing shows it any more and the patch is gone.
            Host.Starmap.fastTravelButton.gameObject.SetActive(false);
            Host.Invoke("OnDestroy");
            Host.Step(1);
            Assert.False(Host.Starmap.fastTravelButton.gameObject.activeSelf);
            // Awake patches and registers again, so the OnDestroy in Dispose has a loaded plug-in
            // to undo.
            Host.Invoke("Awake");
        }

        [Fact]
        public void LensContent_IsInTablesTranslatedWithIcon_PreloadAndTechStateRunFromUpdate()
        {
            ItemProto item = LDB.items.Select(8250);
            RecipeProto recipe = LDB.recipes.Select(360);
            TechProto tech = LDB.techs.Select(1997);
            Assert.Equal("曲率聚焦透镜", item.name);
            Assert.StartsWith("由空间翘曲器", item.description);
            Assert.Equal("曲率聚焦透镜", tech.name);
            Assert.Equal(80, item.iconSprite.texture.width);
            Assert.Equal(new[] { 1210, 1211 }, recipe.Items);
            Assert.Equal(new[] { 1608 }, tech.PreTechs);
            // The recipe and the item must point to the same tech object, not to an equal copy.
            Assert.Same(tech, recipe.preTech);
            Assert.Same(tech, item.preTech);

            // Preloaded is set back to false so the 30 steps show that Update does the preload
            // again.
            PluginStatic("Protos", "Preloaded", false);
            Host.Step(30);
            Assert.True((bool)PluginStatic("Protos", "Preloaded"));
            TechState first = GameMain.history.techStates[1997];
            Assert.Equal(1200000L, first.hashNeeded);
            Host.Step(30);
            // After 30 more frames the tech state must still equal the first one, so it is not
            // reset every frame.
            Assert.Equal(first, GameMain.history.techStates[1997]);
        }

        [Fact]
        public void StationList_SamePlanet_MovesAtOnceToTheStation()
        {
            // A station on the current planet needs no Step. The move and the tip come at once,
            // and one lens is spent (3 to 2).
            Host.PressStation(Host.HomeEntry);
            Vector3 at = Host.Player.transform.localPosition;
            Assert.Same(Host.Home, GameMain.localPlanet);
            // A dot product above 0.9 with +Z puts the player within about 26 degrees of that
            // direction.
            Assert.True(Vector3.Dot(at.normalized, new Vector3(0, 0, 1)) > 0.9f);
            Assert.Equal(2, Host.Lenses);
            Assert.Equal("已传送至 Home 的物流站", LastTip);
        }

        [Fact]
        public void StationList_OtherPlanet_GoesThroughThePortalToTheStation()
        {
            Host.PressStation(Host.FrontierEntry);
            // After 30 frames the player is still on Home with 3 lenses, so the lens is only taken
            // once the trip ends, which the next 60 frames reach.
            Host.Step(30);
            Assert.Same(Host.Home, GameMain.localPlanet);
            Assert.Equal(3, Host.Lenses);
            Host.Step(60);
            Vector3 at = Host.Player.transform.localPosition;
            Assert.Same(Host.Alpha, GameMain.localStar);
            Assert.Same(Host.Frontier, GameMain.localPlanet);
            Assert.True(Vector3.Dot(at.normalized, new Vector3(1, 0, 0)) > 0.9f);
            // The universe x position must equal the planet's x plus the local offset, to three
            // decimals.
            Assert.Equal(Host.Frontier.uPosition.x + at.x, Host.Player.uPosition.x, 3);
            Assert.Equal(2, Host.Lenses);
        }

        [Fact]
        public void Starmap_ButtonShownAndRelabelled_ClickClosesMapAndLandsOnThePlanet()
        {
            Host.PressStarmap(Host.Gas);
            UIButton button = Host.Starmap.fastTravelButton;
            Assert.True(button.gameObject.activeSelf);
            Assert.Equal("空间传送", button.GetComponentsInChildren<Text>(true)[0].text);
            Assert.False(Host.Starmap.active);
            // fastTravelCount stays 0, so the click goes through the plug-in and not the game's
            // own fast-travel count.
            Assert.Equal(0, Host.Starmap.fastTravelCount);
            Host.Step(90);
            Assert.Same(Host.Gas, GameMain.localPlanet);
            // The positions are compared as strings, so float error below the printed precision
            // still passes.
            Assert.Equal(new Vector3(0, 225, 0).ToString(), Host.Player.transform.localPosition.ToString());
            Assert.Equal(EMovementState.Fly, Host.Player.movementState);
            Assert.Equal(2, Host.Lenses);
        }

        [Fact]
        public void PortalOverlay_ShownWhilePreloading_HiddenAfter()
        {
            Host.PressStation(Host.FrontierEntry);
            Host.Step(10);
            Assert.True(PortalRoot.activeSelf);
            Assert.True(PortalRoot.GetComponent<CanvasGroup>().alpha > 0.5f);
            Host.Step(120);
            Assert.False(PortalRoot.activeSelf);
        }

        [Fact]
        public void Mecha_TakesTheChannelingPoseOnlyWhileThePortalForms()
        {
            // With no portal forming, a pose forced to 1 is set back to 0 within 20 frames.
            Host.Player.animator.miningWeight = 1f;
            Host.Step(20);
            Assert.Equal(0f, Host.Player.animator.miningWeight);
            Host.PressStation(Host.FrontierEntry);
            Host.Step(20);
            Assert.Equal(1f, Host.Player.animator.miningWeight);
        }

        [Fact]
        public void ForeignStar_PlanetsStayHiddenWhilePreloaded_ShownOnArrival()
        {
            Host.PressStation(Host.FrontierEntry);
            Host.Step(40);
            // After 40 frames both planets of the far star are loaded while their objects stay
            // inactive. After 60 more frames they turn active.
            Assert.True(Host.Frontier.loaded && Host.Ice.loaded);
            Assert.False(Host.Frontier.gameObject.activeSelf);
            Assert.False(Host.Ice.gameObject.activeSelf);
            Host.Step(60);
            Assert.True(Host.Frontier.gameObject.activeSelf);
            Assert.True(Host.Ice.gameObject.activeSelf);
        }

        [Fact]
        public void AddOn_PaysForStarmapTravelInsteadOfALens_AndGatesTheButton()
        {
            // _detected is cleared so Compat checks again and finds the plug-in entry added next.
            PluginStatic("Compat", "_detected", false);
            Chainloader.PluginInfos["org.LoShin.GenesisBook"] = new PluginInfo { Instance = new ProjectGenesis.GenesisBookPlugin() };
            try
            {
                Genesis.State.Charges = 1;
                Host.PressStarmap(Host.Gas);
                Host.Step(90);
                Assert.Same(Host.Gas, GameMain.localPlanet);
                // The lens count stays at 3 while the one charge is spent.
                Assert.Equal(3, Host.Lenses);
                Assert.Equal(0, Genesis.State.Charges);

                Host.PressStarmap(Host.Home);
                Host.Step(90);
                // With no charges left, the second trip does not happen.
                Assert.Same(Host.Gas, GameMain.localPlanet);

                Genesis.State.Unlocked = false;
                Host.Step(1);
                Assert.False(Host.Starmap.fastTravelButton.gameObject.activeSelf);
            }
            finally
            {
                Genesis.State.Unlocked = true;
                Chainloader.PluginInfos.Remove("org.LoShin.GenesisBook");
                PluginStatic("Compat", "_detected", false);
                PluginStatic("Compat", "_mod", 0);
            }
        }
    }
}
