// Stands in for the BepInEx ConfigurationManager plugin's settings window (F1): lists every entry of
// a ConfigFile section by section as "[Section] Key = value", and runs an entry's CustomDrawer (from
// the ConfigurationManagerAttributes in its description's tags) in place of the default editor.
// Its conventions, read by reflection as the real window does: Order (higher first), IsAdvanced
// (hidden unless ShowAdvanced), HideDefaultButton, CustomDrawer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    public static class ConfigurationManager
    {
        /// <summary>Whether entries marked IsAdvanced are listed (the window's "Advanced settings" box).</summary>
        public static bool ShowAdvanced { get; set; } = true;

        /// <summary>Draws the window for the file inside the GUI capture and returns its text, one item a line.</summary>
        public static string Draw(ConfigFile file)
        {
            return StandInRuntime.Capture(() => DrawEntries(file));
        }

        private static void DrawEntries(ConfigFile file)
        {
            var rows = file.Values.Select((entry, index) => new { Entry = entry, Index = index, Hints = HintsOf(entry) })
                .Where(r => ShowAdvanced || !(Read<bool?>(r.Hints, "IsAdvanced") ?? false))
                .ToList();

            foreach (var section in rows.GroupBy(r => r.Entry.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                GUILayout.Label(section.Key);
                foreach (var row in section.OrderByDescending(r => Read<int?>(r.Hints, "Order") ?? 0).ThenBy(r => r.Index))
                {
                    ConfigEntryBase entry = row.Entry;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("[" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.GetSerializedValue());
                    var drawer = Read<Action<ConfigEntryBase>>(row.Hints, "CustomDrawer");
                    if (drawer != null)
                    {
                        drawer(entry);
                    }
                    if (!(Read<bool?>(row.Hints, "HideDefaultButton") ?? false)
                        && GUILayout.Button("Reset " + entry.Definition.Section + "/" + entry.Definition.Key))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        private static object HintsOf(ConfigEntryBase entry)
        {
            return entry.Description.Tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
        }

        private static T Read<T>(object hints, string name)
        {
            if (hints == null) return default(T);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = hints.GetType().GetField(name, flags);
            if (field != null && field.GetValue(hints) is T fromField) return fromField;
            PropertyInfo property = hints.GetType().GetProperty(name, flags);
            if (property != null && property.GetValue(hints) is T fromProperty) return fromProperty;
            return default(T);
        }
    }
}
