// The refusals and failures the teleport jobs rest on: no lens, a teleport already running, a
// missing planet or station, a preload that never ends, and Escape during preload.
using UnityEngine;
using Xunit;

namespace StationTeleport.Tests
{
    public class NoLensTests : HostFixture
    {
        /// <summary>
        /// The 0 passed to the fixture is what makes this class lens-free. ErrorPathTests uses the
        /// parameterless constructor, and its assertions show that it starts with three lenses.
        /// </summary>
        public NoLensTests() : base(0) { }

        [Fact]
        public void BothButtons_RefuseWithoutALens_AndNothingMoves()
        {
            Host.PressStation(Host.FrontierEntry);
            Assert.Equal("缺少曲率聚焦透镜（每次传送消耗 1 个）", LastTip);
            // The starmap button is also refused, yet the map stays open, so the refusal is
            // checked by the planet still being Home ninety steps later.
            Host.PressStarmap(Host.Gas);
            Assert.True(Host.Starmap.active);
            Host.Step(90);
            Assert.Same(Host.Home, GameMain.localPlanet);
            // The portal is built on its first Show, so when this test runs first there is none.
            Assert.DoesNotContain(UIRoot.instance.GetComponentsInChildren<CanvasGroup>(true), g => g.gameObject.activeSelf);
        }
    }

    public class ErrorPathTests : HostFixture
    {
        [Fact]
        public void SecondPress_WhileThePortalRuns_IsRefused()
        {
            Host.PressStation(Host.FrontierEntry);
            // The second press comes while the first portal is still running. After the wait only
            // the first jump has landed, on Frontier, and one lens is gone: 3 becomes 2.
            Host.PressStation(Host.HomeEntry);
            Assert.Equal("正在传送中…", LastTip);
            Host.Step(90);
            Assert.Same(Host.Frontier, GameMain.localPlanet);
            Assert.Equal(2, Host.Lenses);
        }

        [Fact]
        public void MissingPlanetOrStation_FailsAndKeepsTheLens()
        {
            // Id 999 is meant to match no planet and Home has no station in slot 1, so both
            // presses fail at once.
            Host.HomeEntry.target = new ControlPanelTarget(999, 2);
            Host.PressStation(Host.HomeEntry);
            Assert.Equal("找不到目标星球", LastTip);

            Host.HomeEntry.target = new ControlPanelTarget(Host.Home.id, 1);
            Host.PressStation(Host.HomeEntry);
            Assert.Equal("传送失败：目标物流站不存在", LastTip);

            // Frontier exists but slot 5 does not, so this failure appears only after the preload,
            // which is why the steps come before the tip check. The lens count is still 3 after
            // all three failures.
            Host.FrontierEntry.target = new ControlPanelTarget(Host.Frontier.id, 5);
            Host.PressStation(Host.FrontierEntry);
            Host.Step(90);
            Assert.Equal("传送失败：目标物流站不存在", LastTip);
            Assert.Same(Host.Home, GameMain.localPlanet);
            Assert.Equal(3, Host.Lenses);
        }

        [Fact]
        public void PreloadPast120Seconds_TimesOut_AndTheForeignStarIsUnloaded()
        {
            Host.PressStation(Host.FrontierEntry);
            // One step carrying 121 seconds goes past the 120-second limit. The portal closes at
            // once, and Frontier is unloaded within thirty more steps.
            Host.Step(1, 121f);
            Assert.Equal("传送失败：加载超时", LastTip);
            Assert.False(PortalRoot.activeSelf);
            Host.Step(30);
            Assert.False(Host.Frontier.loaded);
            Assert.Same(Host.Home, GameMain.localPlanet);
            Assert.Equal(3, Host.Lenses);
        }

        [Fact]
        public void Escape_DuringPreload_CancelsAndKeepsTheLens()
        {
            Host.PressStation(Host.FrontierEntry);
            Host.Step(5);
            // The key has to be in the set before the step that reads it. The press afterwards
            // succeeds and takes a lens, 3 becoming 2, which shows the cancel left no teleport
            // running.
            Input.keysDownThisFrame.Add(KeyCode.Escape);
            Host.Step(1);
            Assert.Equal("已取消传送", LastTip);
            Host.Step(90);
            Assert.Same(Host.Home, GameMain.localPlanet);
            Assert.Equal(3, Host.Lenses);
            Host.PressStation(Host.HomeEntry);
            Assert.Equal(2, Host.Lenses);
        }
    }
}
