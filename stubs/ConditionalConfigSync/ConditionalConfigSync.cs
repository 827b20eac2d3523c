// Stand-in for the ConditionalConfigSync mod, not the mod itself: it keeps which settings a mod
// registers and how, and logs them; nothing is sent over a network.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ConditionalConfigSync
{
	[BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
	public class ConditionalConfigSyncPlugin : BaseUnityPlugin
	{
	}

	public enum ConfigSyncMode { NoSync, ServerControlled }

	public class ConfigSync
	{
		public static readonly List<ConfigSync> Registered = new List<ConfigSync>();
		private static readonly ManualLogSource Log = new ManualLogSource("ConfigSync");

		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;
		public bool ModRequired;
		public ConfigEntryBase LockingEntry;
		public readonly Dictionary<ConfigEntryBase, ConfigSyncMode> Entries = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

		public ConfigSync(string name)
		{
			Name = name;
			Registered.Add(this);
		}

		public void AddLockingConfigEntry<T>(ConfigEntry<T> entry)
		{
			LockingEntry = entry;
			Log.LogInfo($"{Name}: locking entry {entry.Section}.{entry.Key}");
		}

		public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode)
		{
			Entries[entry] = mode;
			Log.LogInfo($"{Name}: {entry.Section}.{entry.Key} registered as {mode}");
		}
	}
}
