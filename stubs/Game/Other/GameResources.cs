// Stand-in for the game's GameResources types (string table, gear and common resources): only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace GameResources
{
    public partial class LocalizationStringResource
    {
        [Serializable]
        public partial class StringsByLanguage
        {
            public string key;
            public string[] strings;
        }

        public static LocalizationStringResource instance { get; set; }

        public StringsByLanguage[] stringsByLanguage { get; set; } = new StringsByLanguage[0];
        public int columnCount;
        public int rowCount;
        private Dictionary<int, int> _keyHashToIndex = new Dictionary<int, int>();

        public void Initialize()
        {
            _keyHashToIndex.Clear();
            rowCount = stringsByLanguage.Length;
            columnCount = 0;
            for (int i = 0; i < stringsByLanguage.Length; i++)
            {
                StringsByLanguage row = stringsByLanguage[i];
                if (row == null) continue;
                if (row.strings != null) columnCount = Math.Max(columnCount, row.strings.Length);
                if (row.key != null) _keyHashToIndex[StringComparer.OrdinalIgnoreCase.GetHashCode(row.key)] = i;
            }
            instance = this;
        }

        public bool TryGetStrings(int hash, out string[] strings)
        {
            strings = null;
            if (!_keyHashToIndex.TryGetValue(hash, out int index) || stringsByLanguage[index] == null) return false;
            strings = stringsByLanguage[index].strings;
            return true;
        }
    }

    public static partial class Localization
    {
        public static int languageIndex = 3;

        public static string GetLocalizedString(string key)
        {
            LocalizationStringResource resource = LocalizationStringResource.instance;
            if (resource == null || key == null) return null;
            if (!resource.TryGetStrings(StringComparer.OrdinalIgnoreCase.GetHashCode(key), out string[] strings)) return null;
            return strings != null && languageIndex >= 0 && languageIndex < strings.Length ? strings[languageIndex] : null;
        }
    }

    public partial class ItemReference
    {
        public string name;
        public Characters.Rarity rarity;
        public Characters.Gear.Synergy.Inscriptions.Inscription.Key prefabKeyword1;
        public Characters.Gear.Synergy.Inscriptions.Inscription.Key prefabKeyword2;
        public Characters.Gear.Items.Item prefab;

        public ItemRequest LoadAsync() => new ItemRequest { asset = prefab };
    }

    public partial class ItemRequest
    {
        public Characters.Gear.Items.Item asset;
        public bool isDone;

        public void WaitForCompletion() => isDone = true;
    }

    public partial class GearResource
    {
        public static GearResource instance { get; set; }

        public List<ItemReference> itemList = new List<ItemReference>();
        public Dictionary<string, Sprite> itemBuffIcons = new Dictionary<string, Sprite>();
        public Dictionary<string, Sprite> gearThumbnails = new Dictionary<string, Sprite>();
        public Dictionary<string, Sprite> quintessenceHudIcons = new Dictionary<string, Sprite>();
        private readonly Dictionary<string, ItemReference> _itemsByName = new Dictionary<string, ItemReference>(StringComparer.OrdinalIgnoreCase);

        public ReadOnlyCollection<ItemReference> items => itemList.AsReadOnly();

        public void Initialize()
        {
            _itemsByName.Clear();
            foreach (ItemReference reference in itemList)
                if (reference != null && reference.name != null) _itemsByName[reference.name] = reference;
            instance = this;
        }

        public bool TryGetItemReferenceByName(string name, out ItemReference reference)
        {
            reference = null;
            return name != null && _itemsByName.TryGetValue(name, out reference);
        }

        public Sprite GetItemBuffIcon(string name) => Find(itemBuffIcons, name);

        public Sprite GetGearThumbnail(string name) => Find(gearThumbnails, name);

        public Sprite GetQuintessenceHudIcon(string name) => Find(quintessenceHudIcons, name);

        private static Sprite Find(Dictionary<string, Sprite> icons, string name) =>
            name != null && icons.TryGetValue(name, out Sprite sprite) ? sprite : null;
    }

    public partial class CommonResource
    {
        public static CommonResource instance { get; set; }
    }
}
