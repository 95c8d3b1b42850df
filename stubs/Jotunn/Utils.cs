// Stand-in for Jotunn's utilities (plain, for building and running the plug-in here): the configuration
// synchronization event data.
using System;
using System.Collections.Generic;

namespace Jotunn.Utils
{
    /// <summary>What a configuration synchronization updated: whether it was the initial one, and which plug-ins.</summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }
}
