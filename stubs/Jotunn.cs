// Stand-in for Jotunn: its GUID, the network-compatibility attribute and the localization manager,
// which keeps each language's words as a mod hands them in.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>The stand-in has no version handshake to enforce it in.</summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization m_localization = new();
        public CustomLocalization GetLocalization() => m_localization;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> m_translations = new();

        public void ClearAll() => m_translations.Clear();

        public void AddJsonFile(string language, string fileContent)
        {
            if (!m_translations.TryGetValue(language, out Dictionary<string, string> words)) m_translations[language] = words = new();
            foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent)!) words[pair.Key] = pair.Value;
        }
    }
}
