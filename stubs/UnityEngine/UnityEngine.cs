// Stand-in for the Unity engine (UnityEngine and TMPro), not the engine itself: objects, components
// and their lifecycle, a frame loop the host drives with Frames.Run, and the small maths the mod uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		private string objectName = "";

		public virtual string name { get => objectName; set => objectName = value; }

		public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
		public static bool operator !=(Object a, Object b) => !(a == b);

		public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			if (!(original is GameObject go))
			{
				// The stub copies every field, serialized or not; Unity's Instantiate copies only
				// serialized fields.
				return (T)original.Copy();
			}
			Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
			GameObject copy = go.CopyTree(copies);
			foreach (Component clone in copies.Values.OfType<Component>())
			{
				for (Type t = clone.GetType(); t != typeof(Component); t = t.BaseType)
				{
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (field.GetValue(clone) is Object target && copies.TryGetValue(target, out Object mapped))
						{
							field.SetValue(clone, mapped);
						}
					}
				}
			}
			copy.transform.SetParent(parent);
			copy.Refresh();
			return copy as T;
		}

		/// <summary>
		/// The stub destroys the object at once; Unity defers destruction to the end of the current
		/// frame.
		/// </summary>
		public static void Destroy(Object o)
		{
			if (!o) return;
			if (o is GameObject go)
			{
				go.transform.SetParent(null);
				go.SetActive(false);
				foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
				foreach (Component c in go.components) c.destroyed = true;
			}
			else if (o is Component c)
			{
				if (c is MonoBehaviour mb) { mb.enabled = false; }
				c.gameObject.components.Remove(c);
			}
			o.destroyed = true;
		}

		/// <summary>
		/// The body is empty because there are no scene loads here, while Unity keeps the object
		/// alive across them.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) { }

		internal Object Copy() => (Object)MemberwiseClone();
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; private set; }

		/// <summary>
		/// The default name is GameObject here; Unity's is New Game Object.
		/// </summary>
		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		private GameObject() { }

		public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			activeSelf = value;
			Refresh();
		}

		internal void Refresh()
		{
			foreach (Component c in components.ToList()) (c as MonoBehaviour)?.Refresh();
			foreach (Transform child in transform.children.ToList()) child.gameObject.Refresh();
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			(c as MonoBehaviour)?.Refresh();
			return c;
		}

		public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			if (!includeInactive && !activeInHierarchy) return default;
			T found = GetComponent<T>();
			foreach (Transform child in transform.children)
			{
				if (found != null) break;
				found = child.gameObject.GetComponentInChildren<T>(includeInactive);
			}
			return found;
		}

		internal GameObject CopyTree(Dictionary<Object, Object> copies)
		{
			GameObject copy = new GameObject { name = name, activeSelf = activeSelf };
			copies[this] = copy;
			foreach (Component c in components)
			{
				Component clone = (Component)c.Copy();
				clone.gameObject = copy;
				copy.components.Add(clone);
				copies[c] = clone;
				if (clone is Transform t)
				{
					copy.transform = t;
					t.children = new List<Transform>();
				}
				if (clone is MonoBehaviour mb) mb.ResetLifecycle();
			}
			foreach (Transform child in transform.children)
			{
				child.gameObject.CopyTree(copies).transform.SetParent(copy.transform);
			}
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
	}

	public class Transform : Component
	{
		internal List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		/// <summary>
		/// Always (1, 1, 1) in this stub, unlike Unity, where it reflects the scales of the object
		/// and its parents.
		/// </summary>
		public Vector3 lossyScale => new Vector3(1f, 1f, 1f);

		public void SetParent(Transform value)
		{
			parent?.children.Remove(this);
			parent = value;
			value?.children.Add(this);
		}
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta;
		public Vector2 anchoredPosition;
	}

	public class Behaviour : Component
	{
		private bool isEnabled = true;

		public bool enabled
		{
			get => isEnabled;
			set
			{
				isEnabled = value;
				(this as MonoBehaviour)?.Refresh();
			}
		}
	}

	/// <summary>Awake, OnEnable, OnDisable, Update and LateUpdate run only while the object is active in the hierarchy.</summary>
	public class MonoBehaviour : Behaviour
	{
		private bool awoken;
		private bool running;

		internal void ResetLifecycle()
		{
			awoken = false;
			running = false;
		}

		internal void Refresh()
		{
			bool run = enabled && !destroyed && gameObject.activeInHierarchy;
			// In this stub, Awake waits for enabled too; Unity calls Awake once the object is
			// active even if the script is disabled.
			if (run && !awoken)
			{
				awoken = true;
				Frames.Call(this, "Awake");
				run = enabled && !destroyed && gameObject.activeInHierarchy;
			}
			if (run == running) return;
			running = run;
			if (run) Frames.Live.Add(this);
			else Frames.Live.Remove(this);
			Frames.Call(this, run ? "OnEnable" : "OnDisable");
		}

		public void Invoke(string methodName, float time) => Frames.Pending.Add((this, methodName, Time.time + time));

		public void CancelInvoke(string methodName) => Frames.Pending.RemoveAll(p => p.Item1 == this && p.Item2 == methodName);
	}

	/// <summary>The host's frame loop: each frame moves time on, runs due Invoke calls, then Update and LateUpdate.</summary>
	public static class Frames
	{
		internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
		internal static readonly List<(MonoBehaviour, string, float)> Pending = new List<(MonoBehaviour, string, float)>();

		public static void Run(int count = 1)
		{
			for (int i = 0; i < count; i++)
			{
				Time.time += Time.deltaTime;
				Time.unscaledTime += Time.deltaTime;
				foreach ((MonoBehaviour, string, float) due in Pending.Where(p => p.Item3 <= Time.time).ToList())
				{
					Pending.Remove(due);
					if (due.Item1) Call(due.Item1, due.Item2);
				}
				// Start is never called here; Unity calls Start once before a script's first
				// Update.
				foreach (MonoBehaviour mb in Live.ToList()) if (Live.Contains(mb)) Call(mb, "Update");
				foreach (MonoBehaviour mb in Live.ToList()) if (Live.Contains(mb)) Call(mb, "LateUpdate");
			}
		}

		internal static void Call(MonoBehaviour target, string method)
		{
			for (Type t = target.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null)
				{
					try
					{
						m.Invoke(target, null);
					}
					catch (TargetInvocationException e)
					{
						Debug.LogError(e.InnerException);
					}
					return;
				}
			}
		}
	}

	public class ParticleSystemForceField : Behaviour
	{
		public float startRange;
		public float endRange;
	}

	public struct Vector2
	{
		public float x;
		public float y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
	}

	public static class Mathf
	{
		public static int Max(int a, int b) => Math.Max(a, b);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
		public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
		public static float Clamp01(float value) => Clamp(value, 0f, 1f);
		public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
		public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-05f);
	}

	public static class Random
	{
		private static readonly System.Random source = new System.Random();
		/// <summary>
		/// NextDouble never returns 1, while Unity's Random.value may return 1.0.
		/// </summary>
		public static float value => (float)source.NextDouble();
		public static float Range(float min, float max) => min + (max - min) * value;
	}

	public static class Time
	{
		/// <summary>
		/// The stub uses a fixed step of 0.1 seconds, which the host may change; in Unity deltaTime
		/// is read-only and measured each frame.
		/// </summary>
		public static float deltaTime = 0.1f;
		public static float time;
		public static float unscaledTime;
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine("[Unity] " + message);
		public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
		public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
	}
}

namespace TMPro
{
	public enum TextWrappingModes { NoWrap, Normal }

	public class TMP_Text : UnityEngine.Behaviour
	{
		public string text = "";
		public TextWrappingModes textWrappingMode;
	}
}
