// Stand-in for CommonAPI: the submodule dependency attribute and ProtoRegistry.RegisterString,
// which stores the strings in the game's Localization table.
using System;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] Modules;
        public CommonAPISubmoduleDependency(params string[] modules) { Modules = modules; }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        public static void RegisterString(string key, string enTrans, string cnTrans)
        {
            Localization.Register(key, enTrans, cnTrans);
        }
    }
}
