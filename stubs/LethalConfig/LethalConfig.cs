// Stand-in for the LethalConfig mod, the in-game settings menu: it keeps the items mods add to it,
// and the host presses a button item by its name, as a player would in the menu.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.0.0")]
    public sealed class LethalConfigPlugin : BaseUnityPlugin
    {
    }

    public static class LethalConfigManager
    {
        private static readonly ManualLogSource Log = new ManualLogSource("LethalConfig");
        private static readonly List<(GenericButtonConfigItem Item, Assembly Owner)> Items = new List<(GenericButtonConfigItem, Assembly)>();

        // Files the item on the page of the mod whose assembly is given.
        public static void AddConfigItem(GenericButtonConfigItem configItem, Assembly assembly)
        {
            Items.Add((configItem, assembly));
        }

        // The menu's press of the button of that name; false when there is none.
        public static bool Press(string name)
        {
            foreach ((GenericButtonConfigItem item, Assembly owner) in Items)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Log.LogInfo($"pressed [{item.Section}] {item.Name} ({item.ButtonText}) on the page of {owner.GetName().Name}");
                    item.ButtonHandler();
                    return true;
                }
            }
            return false;
        }
    }
}

namespace LethalConfig.ConfigItems
{
    public sealed class GenericButtonConfigItem
    {
        public GenericButtonConfigItem(string section, string name, string description, string buttonText, Action buttonHandler)
        {
            Section = section;
            Name = name;
            Description = description;
            ButtonText = buttonText;
            ButtonHandler = buttonHandler;
        }

        public string Section { get; }

        public string Name { get; }

        public string Description { get; }

        public string ButtonText { get; }

        public Action ButtonHandler { get; }
    }
}
