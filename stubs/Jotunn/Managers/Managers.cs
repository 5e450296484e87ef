// Stand-in for the item framework (Jotunn.Managers): prefabs, items and translations that reach
// the game's scene and object database. Not the framework; written from its callers.
namespace Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

public class PrefabManager {
    public static PrefabManager Instance { get; } = new PrefabManager();
    readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    GameObject container;
    static readonly ManualLogSource log = new ManualLogSource("Jotunn");

    /// <summary>Inactive, so that prefabs kept under it never take part in frames.</summary>
    Transform Container {
        get { if (!container) { container = new GameObject("JotunnPrefabs"); container.SetActive(false); } return container.transform; }
    }

    /// <summary>A prefab added here first, else one of the game's scene or item prefabs.</summary>
    public GameObject GetPrefab(string name) {
        if (prefabs.TryGetValue(name, out var prefab) && prefab) return prefab;
        var scene = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        return scene ? scene : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    public GameObject CreateClonedPrefab(string name, GameObject baseObject) {
        var clone = Object.Instantiate(baseObject, Container, false);
        clone.name = name;
        return clone;
    }

    /// <summary>Registers the prefab with the scene; a different prefab of the same name is refused.</summary>
    public void AddPrefab(GameObject prefab) {
        var existing = GetPrefab(prefab.name);
        if (existing && existing != prefab) { log.LogWarning("Prefab " + prefab.name + " already exists"); return; }
        prefabs[prefab.name] = prefab;
        if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
    }

    public void RemovePrefab(string name) {
        if (!prefabs.Remove(name, out var prefab)) return;
        if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Remove(prefab);
        Object.Destroy(prefab);
    }
}

public class ItemManager {
    public static ItemManager Instance { get; } = new ItemManager();
    /// <summary>Raised once the game's own items exist, so that they can be cloned.</summary>
    public static event Action OnVanillaItemsAvailable;
    readonly List<CustomItem> items = new List<CustomItem>();

    /// <summary>The host calls this once ObjectDB holds the game's items.</summary>
    public static void InvokeOnVanillaItemsAvailable() => OnVanillaItemsAvailable?.Invoke();

    /// <summary>Adds the item's prefab to the scene and the item and its recipe to the object database.</summary>
    public bool AddItem(CustomItem item) {
        if (!item.ItemPrefab || !item.ItemDrop || GetItem(item.ItemPrefab.name) != null || ObjectDB.instance && ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name)) return false;
        items.Add(item);
        PrefabManager.Instance.AddPrefab(item.ItemPrefab);
        if (ObjectDB.instance) {
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (item.Recipe != null) ObjectDB.instance.m_recipes.Add(item.Recipe.Recipe);
        }
        return true;
    }

    public CustomItem GetItem(string itemName) => items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

    public void RemoveItem(CustomItem item) {
        if (!items.Remove(item)) return;
        if (ObjectDB.instance) {
            ObjectDB.instance.m_items.Remove(item.ItemPrefab);
            if (item.Recipe != null) ObjectDB.instance.m_recipes.Remove(item.Recipe.Recipe);
        }
        PrefabManager.Instance.RemovePrefab(item.ItemPrefab.name);
    }
}

public class LocalizationManager {
    public static LocalizationManager Instance { get; } = new LocalizationManager();
    readonly CustomLocalization localization = new CustomLocalization();
    public CustomLocalization GetLocalization() => localization;
    /// <summary>Translates a "$key" token, or returns the text as it is.</summary>
    public string TryTranslate(string word, string language = "English") =>
        word != null && word.StartsWith("$") && localization.TryTranslate(language, word.Substring(1), out var text) ? text : word;
}
