// Stand-in for Jotunn's entities (plain, for building and running the plug-in here): custom items and
// custom localizations.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item prefab to register with ItemManager.</summary>
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>The crafting recipe given for the item; ItemManager puts it into ObjectDB's recipes.</summary>
        public ItemConfig ItemConfig { get; }
    }

    /// <summary>
    /// Translations by language, fed into the game's Localization under their language. English is the
    /// fallback: its words also fill in, for every language given here and the selected one, the
    /// tokens that language has no translation of its own for.
    /// </summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!translations.TryGetValue(language, out Dictionary<string, string> words))
                translations[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in tokenValue) words[pair.Key] = pair.Value;
            foreach (string target in translations.Keys.Append(Localization.instance.GetSelectedLanguage()).Distinct().ToList())
                Feed(target);
        }

        private void Feed(string language)
        {
            translations.TryGetValue("English", out Dictionary<string, string> english);
            translations.TryGetValue(language, out Dictionary<string, string> own);
            foreach (KeyValuePair<string, string> pair in english ?? new Dictionary<string, string>())
                if (own == null || !own.ContainsKey(pair.Key)) Localization.instance.AddWord(language, pair.Key, pair.Value);
            foreach (KeyValuePair<string, string> pair in own ?? new Dictionary<string, string>())
                Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}
