// Stand-in for the Jotunn library mod, not the library itself: its plugin GUID and the attributes
// the 1.0.1 plugin names.
using System;
using BepInEx;

namespace Jotunn
{
	[BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
	public class Main : BaseUnityPlugin
	{
		public const string ModGuid = "com.jotunn.jotunn";
	}
}

namespace Jotunn.Utils
{
	public enum CompatibilityLevel { NotEnforced, ClientMustHaveMod }

	public enum VersionStrictness { None, Major, Minor, Patch }

	[AttributeUsage(AttributeTargets.Class)]
	public class NetworkCompatibilityAttribute : Attribute
	{
		public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
		{
		}
	}
}

namespace Jotunn.Extensions
{
	/// <summary>Tags a setting for the configuration manager; an admin-only one is taken from the server.</summary>
	public class ConfigurationManagerAttributes
	{
		public bool? IsAdminOnly;
	}
}
