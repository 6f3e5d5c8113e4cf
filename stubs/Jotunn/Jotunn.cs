// Stand-in for the Jotunn library: prefab cloning and registration, custom items and recipes, the
// BindConfig extension and the network compatibility attribute.
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>
    /// Marks a setting as synced from the server (admin only) in the settings' tags.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T value,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, value, new ConfigDescription(description, acceptableValues,
                new ConfigurationManagerAttributes { IsAdminOnly = synced }));
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) => Recipe = recipe;
        public Recipe Recipe { get; }
    }

    public sealed class CustomItem
    {
        /// <summary>
        /// Clones the named game item into a new prefab of its own.
        /// </summary>
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab) return;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject container;

        /// <summary>
        /// Called by the game once its prefabs and ObjectDB exist; it may call it again.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);

        /// <summary>
        /// The clone lives under an inactive container, so none of its components wake up.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container)
            {
                container = new GameObject("_JotunnPrefabs");
                container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => ZNetScene.instance.m_prefabs.Add(prefab);
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        public bool AddItem(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db.GetItemPrefab(item.ItemPrefab.name)) return false;
            db.m_items.Add(item.ItemPrefab);
            if (item.Recipe != null) db.m_recipes.Add(item.Recipe.Recipe);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }
    }
}
