// Per-test world: a fresh game world with the plug-in loaded through GameHost, unloaded again after
// the test. Tests run one at a time because the plug-in and the game keep static state.
using System;
using System.Linq;
using System.Reflection;
using StationTeleport.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StationTeleport.Tests
{
    public abstract class HostFixture : IDisposable
    {
        protected readonly GameHost Host;
        private readonly int _tipsBefore = UIRealtimeTip.shown.Count;

        protected HostFixture(int lenses = 3) { Host = new GameHost(lenses); }

        public void Dispose()
        {
            Input.keysDownThisFrame.Clear();
            Host.Step(150);
            Host.Invoke("OnDestroy");
            UIRoot.instance.uiGame.ShutStarmapImmediately();
        }

        protected string LastTip => UIRealtimeTip.shown.Count > _tipsBefore ? UIRealtimeTip.shown[^1] : null;

        protected static GameObject PortalRoot =>
            UIRoot.instance.GetComponentsInChildren<CanvasGroup>(true).Single().gameObject;

        /// <summary>Reads or writes a static member of one of the plug-in's internal classes.</summary>
        protected static object PluginStatic(string type, string member, object set = null)
        {
            Type t = typeof(Plugin).Assembly.GetType("StationTeleport." + type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo p = t.GetProperty(member, all);
            FieldInfo f = t.GetField(member, all);
            if (set != null)
            {
                if (p != null) p.SetValue(null, set); else f.SetValue(null, f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, set) : set);
            }
            return p != null ? p.GetValue(null) : f.GetValue(null);
        }
    }
}
