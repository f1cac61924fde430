using System;
using BepInEx.Configuration;

namespace AllfathersEye
{
    /// <summary>
    /// Display hints for the settings window. ConfigurationManager finds this class by its name
    /// and reads the public fields by reflection, so names and types follow its convention; a
    /// field left null means the window's default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Place within the section; higher comes first.</summary>
        public int? Order;

        /// <summary>Hides the "Reset" button, for entries that are really buttons or status lines.</summary>
        public bool? HideDefaultButton;

        /// <summary>Shown only when the window's advanced settings are on.</summary>
        public bool? IsAdvanced;

        /// <summary>Draws the entry instead of the window's own editor.</summary>
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
