// Stand-in for the RepoAdminMenu mod's item list, which can't be had here: Init rebuilds it from
// the game's item list.
using System.Collections.Generic;

namespace RepoAdminMenu.Utils
{
    public static class ItemUtil
    {
        public static Dictionary<string, Item> items;

        public static void Init() { items = new Dictionary<string, Item>(StatsManager.instance.itemDictionary); }
    }
}
