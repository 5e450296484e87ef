// Stand-in for the item framework (Jotunn.Entities, Jotunn.Configs, Jotunn.Utils): an item cloned
// from a game prefab with its recipe built from the config, translations, and the network
// compatibility declaration. Not the framework; written from its callers.
namespace Jotunn.Entities
{
    using System.Collections.Generic;
    using Jotunn.Configs;
    using Jotunn.Managers;
    using UnityEngine;

    /// <summary>
    /// CustomItem clones a prefab found through PrefabManager and points the clone's item data back
    /// at the clone. It then overwrites the name, description and icon from ItemConfig and builds
    /// the recipe at once, so the station and material prefabs must already be findable when the
    /// item is made; a missing one is left null. CustomLocalization only stores tokens per
    /// language. The enums and the attribute only hold values, and nothing in this file enforces
    /// compatibility.
    /// </summary>
    public class CustomItem {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
        /// <summary>Clones the base prefab under the new name; the clone owns its item data.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) {
            var template = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!template) { Debug.LogError("Base prefab " + basePrefabName + " not found for " + name); return; }
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(ItemDrop.m_itemData.m_shared);
            Recipe = new CustomRecipe(itemConfig.GetRecipe(ItemDrop));
        }
    }

    public class CustomRecipe {
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }
        public Recipe Recipe { get; }
    }

    public class CustomLocalization {
        readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, Dictionary<string, string> tokens) {
            if (!languages.TryGetValue(language, out var known)) languages[language] = known = new Dictionary<string, string>();
            foreach (var pair in tokens) known[pair.Key] = pair.Value;
        }
        internal bool TryTranslate(string language, string token, out string text) {
            text = null;
            return languages.TryGetValue(language, out var known) && known.TryGetValue(token, out text);
        }
    }
}

namespace Jotunn.Configs
{
    using System.Collections.Generic;
    using System.Linq;
    using Jotunn.Managers;
    using UnityEngine;

    public class ItemConfig {
        readonly List<(string item, int amount, int amountPerLevel)> requirements = new List<(string, int, int)>();
        public string Name { get; set; }
        public string Description { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public Sprite Icon { get; set; }
        public void AddRequirement(string item, int amount, int amountPerLevel = 0) => requirements.Add((item, amount, amountPerLevel));

        internal void Apply(ItemDrop.SharedData shared) {
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon) shared.m_icons = new[] { Icon };
        }

        /// <summary>Station and materials are looked up by prefab name; a missing one stays empty.</summary>
        internal Recipe GetRecipe(ItemDrop item) {
            var station = string.IsNullOrEmpty(CraftingStation) ? null : PrefabManager.Instance.GetPrefab(CraftingStation);
            return new Recipe {
                name = "Recipe_" + item.name, m_item = item, m_amount = Amount, m_enabled = Enabled, m_minStationLevel = MinStationLevel,
                m_craftingStation = station ? station.GetComponent<global::CraftingStation>() : null,
                m_resources = requirements.Select(r => new Piece.Requirement {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.item)?.GetComponent<ItemDrop>(), m_amount = r.amount, m_amountPerLevel = r.amountPerLevel }).ToArray() };
        }
    }
}

namespace Jotunn.Utils
{
    using System;

    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
