// Stand-in for CommonAPI (the shared mod library the plug-in depends on): its plug-in GUID,
// the submodule attribute, the key-bind system and translations. Plain bookkeeping, not its code.
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    public static class CommonAPIPlugin
    {
        public const string GUID = "dsp.common-api.CommonAPI";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] SubmoduleNames { get; }

        public CommonAPISubmoduleDependency(params string[] submoduleNames)
        {
            SubmoduleNames = submoduleNames;
        }
    }
}

namespace CommonAPI.Systems
{
    /// <summary>A bind that reports true on the frame its key combination goes down.</summary>
    public class PressKeyBind
    {
        public BuiltinKey defaultBind;

        public bool keyValue => defaultBind.key.IsDown();
    }

    public static class CustomKeyBindSystem
    {
        private static readonly Dictionary<string, PressKeyBind> Binds = new Dictionary<string, PressKeyBind>();

        public static bool HasKeyBind(string id) => Binds.ContainsKey(id);

        public static PressKeyBind GetKeyBind(string id) => Binds.TryGetValue(id, out var bind) ? bind : null;

        public static T RegisterKeyBindWithReturn<T>(BuiltinKey key) where T : PressKeyBind, new()
        {
            // Ids follow the game's own binds, one per registration.
            key.id = 100 + Binds.Count;
            var bind = new T { defaultBind = key };
            Binds[key.name] = bind;
            return bind;
        }
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        /// <summary>Registered strings by key: English, Chinese, French.</summary>
        public static readonly Dictionary<string, string[]> Translations = new Dictionary<string, string[]>();

        public static void RegisterTranslation(string key, string enTrans, string cnTrans, string frTrans)
        {
            Translations[key] = new[] { enTrans, cnTrans, frTrans };
        }
    }
}
