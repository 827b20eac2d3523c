// Stand-in for the BepInEx plug-in loader, not the loader itself: plugin attributes, the chainloader
// that creates the plugins of the installed assemblies in dependency order, config files and logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public Version Version { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = new Version(Version);
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
		{
			this.DependencyGUID = DependencyGUID;
			this.Flags = Flags;
		}
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		public BaseUnityPlugin Instance { get; internal set; }
	}

	public static class Paths
	{
		public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public PluginInfo Info { get; }
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			// The stub looks up the PluginInfo the chainloader stored before AddComponent, so a
			// plug-in created any other way throws KeyNotFoundException here. In that case
			// BepInEx's own constructor makes a new PluginInfo.
			Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
			Logger = new ManualLogSource(Info.Metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
		private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
		private static GameObject manager;

		/// <summary>Creates the plugin classes of the named assemblies, each after the plugins it depends on; one whose hard dependency is missing is skipped.</summary>
		public static void Load(params string[] assemblyNames)
		{
			List<Type> pending = assemblyNames.SelectMany(n => Assembly.Load(n).GetTypes())
				.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
			for (bool skipped = true; skipped;)
			{
				skipped = false;
				foreach (Type type in pending.ToList())
				{
					string[] missing = type.GetCustomAttributes<BepInDependency>()
						.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
							&& !PluginInfos.ContainsKey(d.DependencyGUID) && !pending.Any(p => Guid(p) == d.DependencyGUID))
						.Select(d => d.DependencyGUID).ToArray();
					if (missing.Length > 0)
					{
						Log.LogError($"Could not load [{Guid(type)}] because it has missing dependencies: {string.Join(", ", missing)}");
						pending.Remove(type);
						skipped = true;
					}
				}
			}
			if (!manager)
			{
				manager = new GameObject("BepInEx_Manager");
				UnityEngine.Object.DontDestroyOnLoad(manager);
			}
			while (pending.Count > 0)
			{
				Type next = pending.FirstOrDefault(t => !t.GetCustomAttributes<BepInDependency>().Any(d => pending.Any(p => p != t && Guid(p) == d.DependencyGUID))) ?? pending[0];
				pending.Remove(next);
				PluginInfo info = new PluginInfo { Metadata = next.GetCustomAttribute<BepInPlugin>() };
				PluginInfos[info.Metadata.GUID] = info;
				Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
				info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
			}
		}

		private static string Guid(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		/// <summary>
		/// The stub writes straight to the console, whereas BepInEx hands log events to its
		/// listeners, such as the console and the log file.
		/// </summary>
		public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
		public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName,10}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value) =>
			MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags;
		}
	}

	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; set; }
		public object DefaultValue { get; protected set; }

		protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
		{
			ConfigFile = file;
			Section = section;
			Key = key;
			Description = description ?? new ConfigDescription("");
		}

		public abstract Type SettingType { get; }

		public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

		public void SetSerializedValue(string value) =>
			BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		public event EventHandler SettingChanged;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
			: base(file, section, key, description)
		{
			value = defaultValue;
			DefaultValue = defaultValue;
		}

		public override Type SettingType => typeof(T);

		/// <summary>Clamped to the acceptable range; a change is saved and raises SettingChanged.</summary>
		public T Value
		{
			get => value;
			set
			{
				T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
				if (Equals(clamped, this.value)) return;
				this.value = clamped;
				ConfigFile.Save();
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	/// <summary>A settings file of [Section] headers, Key = Value lines and # comments.</summary>
	public class ConfigFile
	{
		private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
		private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
		public string ConfigFilePath { get; }

		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && eq > 0) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
		}

		public IReadOnlyList<ConfigEntryBase> Entries => entries;

		/// <summary>
		/// A section and key that were never bound give null in this stub, unlike BepInEx, whose
		/// indexer throws KeyNotFoundException.
		/// </summary>
		public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			// Binding the same section and key again adds another entry in this stub, while
			// BepInEx returns the entry already bound when its type matches.
			ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			entries.Add(entry);
			if (saved.TryGetValue(section + "\n" + key, out string stored))
			{
				try
				{
					entry.SetSerializedValue(stored);
				}
				catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
				{
				}
			}
			Save();
			return entry;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			List<string> lines = new List<string>();
			foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
			{
				lines.Add("[" + section.Key + "]");
				foreach (ConfigEntryBase entry in section)
				{
					lines.Add("");
					// Each entry gets only its description as a comment line; BepInEx also writes
					// a file header and the setting type, default value and acceptable values.
					lines.Add("# " + entry.Description.Description);
					lines.Add(entry.Key + " = " + entry.GetSerializedValue());
				}
				lines.Add("");
			}
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}
}
