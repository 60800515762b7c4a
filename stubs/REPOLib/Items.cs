// Stand-in for the REPOLib mod's item module, which can't be had here: it adds an item to the
// game's item list and spawns an item's prefab.
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>
        /// Points the item at the attributes' prefab and lists it under its asset name; an item
        /// without a name is refused with null.
        /// </summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes.item;
            if (item == null || string.IsNullOrEmpty(item.itemAssetName)) return null;
            item.prefab = itemAttributes.gameObject;
            StatsManager.instance.itemDictionary[item.itemAssetName] = item;
            return item;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            return Object.Instantiate(item.prefab, position, rotation);
        }
    }
}
