// Plain stand-in for Jotunn (Jotunn, .Configs, .Managers, .Utils, .Entities, .Extensions), not the
// real thing: the skill registry and the declarations the plug-in's attributes name.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public class Main : MonoBehaviour
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        /// <summary>The skill type derived from the identifier (stable across runs).</summary>
        public Skills.SkillType UID
        {
            get
            {
                int hash = 23;
                foreach (char c in Identifier ?? "") hash = unchecked(hash * 31 + c);
                return (Skills.SkillType)(Math.Abs(hash % 1000000) + 1000);
            }
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Configs;
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        /// <summary>Host-side: the registered skills by type (the game's Player stand-in reads IncreaseStep here).</summary>
        public Dictionary<global::Skills.SkillType, SkillConfig> Registered { get; } = new Dictionary<Skills.SkillType, SkillConfig>();
        public global::Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            global::Skills.SkillType type = skillConfig.UID;
            Registered[type] = skillConfig;
            return type;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced = 0, VersionCheckOnly = 1, EveryoneMustHaveMod = 2 }
    public enum VersionStrictness { None = 0, Major = 1, Minor = 2, Patch = 3 }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; EnforceSameVersion = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>Namespace placeholder: the plug-in imports Jotunn.Entities and uses nothing from it.</summary>
    internal sealed class EntitiesPlaceholder { }
}

namespace Jotunn.Extensions
{
    /// <summary>Namespace placeholder: the plug-in imports Jotunn.Extensions and uses nothing from it.</summary>
    internal static class ExtensionsPlaceholder { }
}
