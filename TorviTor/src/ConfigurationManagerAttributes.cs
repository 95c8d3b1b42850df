namespace TorviTor
{
    /// <summary>
    /// The plug-in's copy of ConfigurationManager's setting attributes, placed in a ConfigDescription's tags.
    /// ConfigurationManager reads these fields by name; Jotunn's configuration sync reads IsAdminOnly and
    /// locks admin-only settings on clients through IsUnlocked.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public string DispName;
        public int? Order;
        public bool? IsAdvanced;
        public bool? ShowRangeAsPercent;
        public bool? ReadOnly;
        public bool IsAdminOnly;
        private bool isUnlocked;

        /// <summary>A locked setting shows read-only in ConfigurationManager.</summary>
        public bool IsUnlocked
        {
            get => isUnlocked;
            set { isUnlocked = value; ReadOnly = !value; }
        }
    }
}
