/*
 * Stand-in for the Unity engine (not Unity's code): a plain frame loop with objects, components,
 * script messages found by name and coroutines, plus the engine types that the project's files name,
 * with only the members they call. StandInEngine, which belongs to this stand-in alone, runs frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// The stand-in's own controls: runs frames as the engine's player loop would, and sets what a
	/// device or the host program would otherwise decide. Not part of Unity's API.
	/// </summary>
	public static partial class StandInEngine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		private static DateTime lastFrame = DateTime.MinValue;

		/// <summary>The build index of the last scene whose load completed, -1 before any.</summary>
		public static int loadedScene { get; internal set; } = -1;

		public static int frameCount { get; private set; }

		/// <summary>Runs one frame: Start of new scripts, Update, coroutines, LateUpdate.</summary>
		public static void runFrame()
		{
			DateTime now = DateTime.UtcNow;
			Time.deltaTime = lastFrame == DateTime.MinValue ? 0f : (float)(now - lastFrame).TotalSeconds;
			Time.time += Time.deltaTime;
			lastFrame = now;
			frameCount++;
			foreach (MonoBehaviour b in liveBehaviours())
			{
				if (!b.started)
				{
					b.started = true;
					b.callMessage("Start");
				}
			}
			foreach (MonoBehaviour b in liveBehaviours())
			{
				b.callMessage("Update");
			}
			foreach (MonoBehaviour b in liveBehaviours())
			{
				b.stepCoroutines();
			}
			foreach (MonoBehaviour b in liveBehaviours())
			{
				b.callMessage("LateUpdate");
			}
		}

		/// <summary>
		/// Runs frames until done() answers true or maxSeconds of real time have passed, pausing
		/// frameMillis between frames; answers done().
		/// </summary>
		public static bool runUntil(Func<bool> done, double maxSeconds = 10, int frameMillis = 5)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(maxSeconds);
			while (!done())
			{
				if (DateTime.UtcNow > end)
				{
					return false;
				}
				runFrame();
				Thread.Sleep(frameMillis);
			}
			return true;
		}

		/// <summary>Sends a message such as OnApplicationPause(true) to every live script.</summary>
		public static void sendToAll(string message, params object[] args)
		{
			foreach (MonoBehaviour b in liveBehaviours())
			{
				b.callMessage(message, args);
			}
		}

		private static List<MonoBehaviour> liveBehaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (GameObject go in objects.ToArray())
			{
				if (go.activeInHierarchy)
				{
					foreach (Component c in go.components.ToArray())
					{
						MonoBehaviour b = c as MonoBehaviour;
						if (b != null && b.enabled)
						{
							list.Add(b);
						}
					}
				}
			}
			return list;
		}

		internal static string setting(string name, string def)
		{
			string v = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrEmpty(v) ? def : v;
		}
	}

	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		NotEditable = 8
	}

	public class Object
	{
		internal bool destroyed;

		public string name { get; set; }
		public HideFlags hideFlags { get; set; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a.destroyed;
			bool bNull = ReferenceEquals(b, null) || b.destroyed;
			if (aNull || bNull)
			{
				return aNull && bNull;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object o)
		{
			return o != null;
		}

		public override bool Equals(object other)
		{
			return this == (other as Object);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// This stub does nothing here. In Unity it keeps the object alive when a new scene loads.
		/// LoadSceneAsync here destroys no objects in any case.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (GameObject go in StandInEngine.objects)
			{
				if (go.activeInHierarchy)
				{
					foreach (Component c in go.components)
					{
						if (type.IsInstanceOfType(c))
						{
							return c;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// This stub destroys at once, so the object compares equal to null as soon as this
		/// returns. Unity delays the actual destruction until after the current Update loop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			GameObject go = obj as GameObject;
			if (go != null)
			{
				foreach (Component c in go.components.ToArray())
				{
					Destroy(c);
				}
				foreach (Transform child in go.transform.children.ToArray())
				{
					Destroy(child.gameObject);
				}
				go.destroyed = true;
				StandInEngine.objects.Remove(go);
				return;
			}
			Component comp = obj as Component;
			if (comp != null)
			{
				MonoBehaviour b = comp as MonoBehaviour;
				if (b != null)
				{
					if (b.enabled && comp.gameObject.activeInHierarchy)
					{
						b.callMessage("OnDisable");
					}
					b.callMessage("OnDestroy");
				}
				comp.gameObject.components.Remove(comp);
			}
			obj.destroyed = true;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		private bool activeSelf = true;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			StandInEngine.objects.Add(this);
			transform = new Transform();
			transform.attach(this);
		}

		public Transform transform { get; private set; }

		public GameObject gameObject
		{
			get { return this; }
		}

		public bool activeInHierarchy
		{
			get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public T AddComponent<T>() where T : Component
		{
			T c = (T)Activator.CreateInstance(typeof(T), true);
			c.attach(this);
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null && activeInHierarchy)
			{
				b.awake();
				b.callMessage("OnEnable");
			}
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in components)
			{
				if (c is T)
				{
					return (T)(object)c;
				}
			}
			return default(T);
		}

		public void SetActive(bool value)
		{
			if (activeSelf == value)
			{
				return;
			}
			activeSelf = value;
			// Only this object's own scripts get Awake, OnEnable or OnDisable here. In Unity,
			// scripts on child objects whose active state in the hierarchy changes with this
			// object get them too.
			foreach (Component c in components.ToArray())
			{
				MonoBehaviour b = c as MonoBehaviour;
				if (b != null && b.enabled)
				{
					// As in Unity, a script added while its object was inactive wakes when it is first activated.
					if (value)
					{
						b.awake();
					}
					b.callMessage(value ? "OnEnable" : "OnDisable");
				}
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; private set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		internal void attach(GameObject go)
		{
			gameObject = go;
			name = go.name;
			go.components.Add(this);
		}

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			T[] found = GetComponentsInChildren<T>(includeInactive);
			return found.Length > 0 ? found[0] : default(T);
		}

		/// <summary>The components of this object and its children, depth first.</summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			List<T> found = new List<T>();
			if (includeInactive || gameObject.activeInHierarchy)
			{
				found.AddRange(gameObject.components.FindAll(c => c is T).ConvertAll(c => (T)(object)c));
			}
			foreach (Transform child in transform.children)
			{
				found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
			}
			return found.ToArray();
		}
	}

	public class Transform : Component
	{
		private Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();

		public Transform parent
		{
			get { return parentTransform; }
		}

		/// <summary>Positions are kept as given, in world space.</summary>
		public Vector3 position { get; set; }
		public Quaternion localRotation { get; set; }

		public Quaternion rotation
		{
			get { return parent == null ? localRotation : Quaternion.Euler(parent.rotation.eulerAngles + localRotation.eulerAngles); }
			set { localRotation = parent == null ? value : Quaternion.Euler(value.eulerAngles - parent.rotation.eulerAngles); }
		}

		public void SetParent(Transform p, bool worldPositionStays)
		{
			Quaternion r = rotation;
			if (parentTransform != null)
			{
				parentTransform.children.Remove(this);
			}
			parentTransform = p;
			if (p != null)
			{
				p.children.Add(this);
			}
			if (worldPositionStays)
			{
				rotation = r;
			}
		}

		/// <summary>Turns to face the target: yaw about y, then pitch about x.</summary>
		public void LookAt(Transform target)
		{
			Vector3 d = target.position - position;
			float yaw = (float)(Math.Atan2(d.x, d.z) * 180 / Math.PI);
			float pitch = (float)(-Math.Atan2(d.y, Math.Sqrt(d.x * d.x + d.z * d.z)) * 180 / Math.PI);
			rotation = Quaternion.Euler(new Vector3(pitch, yaw, 0f));
		}
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// This stub always answers true and has no setter, so no script can be disabled. In Unity,
		/// enabled can be set to false, and the engine then skips that script's Update.
		/// </summary>
		public bool enabled
		{
			get { return true; }
		}
	}

	public class Coroutine : YieldInstruction
	{
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal string methodName;
		internal bool finished;
		internal object waitingFor;
		internal float resumeTime;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;
		private bool awoken;
		private readonly List<Coroutine> coroutines = new List<Coroutine>();

		internal void awake()
		{
			if (!awoken)
			{
				awoken = true;
				callMessage("Awake");
			}
		}

		internal void callMessage(string message, params object[] args)
		{
			for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name == message && m.GetParameters().Length == args.Length)
					{
						object r;
						try
						{
							r = m.Invoke(this, args);
						}
						catch (TargetInvocationException e)
						{
							// As in Unity, a script's exception is logged and ends only the call that threw.
							Debug.LogError(e.InnerException);
							return;
						}
						if (r is IEnumerator)
						{
							StartCoroutine((IEnumerator)r);
						}
						return;
					}
				}
			}
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return startCoroutine(routine, null);
		}

		public Coroutine StartCoroutine(string methodName)
		{
			return startNamedCoroutine(methodName, null, Type.EmptyTypes);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			return startNamedCoroutine(methodName, new object[] { value }, new Type[] { value.GetType() });
		}

		private Coroutine startNamedCoroutine(string methodName, object[] args, Type[] types)
		{
			MethodInfo m = null;
			for (Type t = GetType(); m == null && t != null; t = t.BaseType)
			{
				m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
			}
			if (m == null)
			{
				throw new ArgumentException("Coroutine '" + methodName + "' couldn't be started");
			}
			return startCoroutine((IEnumerator)m.Invoke(this, args), methodName);
		}

		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.methodName == methodName)
				{
					c.finished = true;
					coroutines.Remove(c);
				}
			}
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine c in coroutines)
			{
				c.finished = true;
			}
			coroutines.Clear();
		}

		private Coroutine startCoroutine(IEnumerator routine, string methodName)
		{
			Coroutine c = new Coroutine();
			c.methodName = methodName;
			c.stack.Push(routine);
			coroutines.Add(c);
			// As in Unity, a coroutine runs at once up to its first yield.
			advance(c);
			return c;
		}

		internal void stepCoroutines()
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (!c.finished && !isWaiting(c))
				{
					advance(c);
				}
			}
			coroutines.RemoveAll(c => c.finished);
		}

		private static bool isWaiting(Coroutine c)
		{
			object w = c.waitingFor;
			if (w is WaitForSeconds)
			{
				return Time.time < c.resumeTime;
			}
			if (w is Coroutine)
			{
				return !((Coroutine)w).finished;
			}
			if (w is AsyncOperation)
			{
				return !((AsyncOperation)w).isDone;
			}
			if (w is CustomYieldInstruction)
			{
				return ((CustomYieldInstruction)w).keepWaiting;
			}
			return false;
		}

		private void advance(Coroutine c)
		{
			while (c.stack.Count > 0)
			{
				IEnumerator top = c.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					// As in Unity, a coroutine that throws is logged and ends.
					Debug.LogError(e);
					break;
				}
				if (!more)
				{
					c.stack.Pop();
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator)
				{
					c.stack.Push((IEnumerator)y);
					continue;
				}
				c.waitingFor = y;
				if (y is WaitForSeconds)
				{
					c.resumeTime = Time.time + ((WaitForSeconds)y).seconds;
				}
				return;
			}
			c.finished = true;
		}

		public void Invoke(string methodName, float time)
		{
			StartCoroutine(invokeLater(methodName, time));
		}

		private IEnumerator invokeLater(string methodName, float time)
		{
			yield return new WaitForSeconds(time);
			callMessage(methodName);
		}
	}

	public class YieldInstruction
	{
	}

	public class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public void Reset()
		{
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine("Warning: " + message);
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			LogWarning(string.Format(format, args));
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxEditor = 16,
		WebGLPlayer = 17,
		WSAPlayerX86 = 18,
		WSAPlayerX64 = 19,
		WSAPlayerARM = 20,
		TizenPlayer = 23,
		SamsungTVPlayer = 28,
		tvOS = 31
	}

	public static class Application
	{
		private static RuntimePlatform? platformSetting;

		/// <summary>
		/// The UNITY_PLATFORM setting (a RuntimePlatform name) or the editor of this machine's system.
		/// </summary>
		public static RuntimePlatform platform
		{
			get
			{
				if (platformSetting == null)
				{
					string p = StandInEngine.setting("UNITY_PLATFORM", null);
					if (p != null)
					{
						platformSetting = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), p);
					}
					else if (OperatingSystem.IsWindows())
					{
						platformSetting = RuntimePlatform.WindowsEditor;
					}
					else if (OperatingSystem.IsMacOS())
					{
						platformSetting = RuntimePlatform.OSXEditor;
					}
					else
					{
						platformSetting = RuntimePlatform.LinuxEditor;
					}
				}
				return platformSetting.Value;
			}
			internal set { platformSetting = value; }
		}

		public static bool isConsolePlatform
		{
			// This stub always answers false. Unity answers true on console platforms.
			get { return false; }
		}

		/// <summary>The UNITY_PERSISTENT_DATA_PATH setting, by default PersistentData in the working folder.</summary>
		public static string persistentDataPath
		{
			get
			{
				string p = Path.GetFullPath(StandInEngine.setting("UNITY_PERSISTENT_DATA_PATH", "PersistentData"));
				Directory.CreateDirectory(p);
				return p;
			}
		}

		/// <summary>The UNITY_DATA_PATH setting, by default Assets in the working folder.</summary>
		public static string dataPath
		{
			get { return Path.GetFullPath(StandInEngine.setting("UNITY_DATA_PATH", "Assets")); }
		}

		public static string streamingAssetsPath
		{
			get { return dataPath + "/StreamingAssets"; }
		}

		public static int targetFrameRate { get; set; } = -1;

		public static void Quit()
		{
			// This stub sends OnApplicationQuit and sets quitRequested whatever platform answers,
			// and runFrame keeps running frames afterwards. Unity ignores Quit in the editor and
			// otherwise shuts the player down.
			StandInEngine.sendToAll("OnApplicationQuit");
			StandInEngine.quitRequested = true;
		}
	}

	public static partial class StandInEngine
	{
		/// <summary>True once the game has called Application.Quit.</summary>
		public static bool quitRequested { get; internal set; }

		/// <summary>Sets what Application.platform answers, as building for another platform would.</summary>
		public static void setPlatform(RuntimePlatform p)
		{
			Application.platform = p;
		}
	}

	public enum ScreenOrientation
	{
		Portrait = 1
	}

	public static class Screen
	{
		public static ScreenOrientation orientation { get; set; }
		public static bool autorotateToLandscapeLeft { get; set; } = true;
		public static bool autorotateToLandscapeRight { get; set; } = true;
		public static int sleepTimeout { get; set; } = -2;
	}

	/// <summary>Player preferences, kept in a file under the persistent data folder.</summary>
	public static class PlayerPrefs
	{
		private static Dictionary<string, string> prefs;

		private static string file
		{
			get { return Application.persistentDataPath + "/PlayerPrefs.txt"; }
		}

		private static Dictionary<string, string> load()
		{
			if (prefs == null)
			{
				prefs = new Dictionary<string, string>();
				if (File.Exists(file))
				{
					foreach (string line in File.ReadAllLines(file))
					{
						int i = line.IndexOf('\t');
						prefs[Uri.UnescapeDataString(line.Substring(0, i))] = Uri.UnescapeDataString(line.Substring(i + 1));
					}
				}
			}
			return prefs;
		}

		public static string GetString(string key)
		{
			string v;
			return load().TryGetValue(key, out v) ? v : "";
		}

		public static void SetString(string key, string value)
		{
			load()[key] = value;
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> kv in prefs)
			{
				lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
			}
			// This stub rewrites the whole file on every SetString. Unity writes preferences to
			// disk only on PlayerPrefs.Save or when the application quits.
			File.WriteAllLines(file, lines);
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		/// <summary>The operation is done on a later frame, when the scene counts as loaded.</summary>
		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
		{
			// No scene content loads here and no object is removed. The SceneLoad script marks op
			// done and sets loadedScene in the first Update it gets, then destroys its own object.
			// In Unity, the default single load mode unloads the current scene's objects.
			AsyncOperation op = new AsyncOperation();
			Debug.Log("Loading scene " + sceneBuildIndex);
			GameObject go = new GameObject("[sceneLoad " + sceneBuildIndex + "]");
			go.AddComponent<SceneLoad>().start(op, sceneBuildIndex);
			return op;
		}

		private class SceneLoad : MonoBehaviour
		{
			private AsyncOperation op;
			private int index;

			internal void start(AsyncOperation op, int index)
			{
				this.op = op;
				this.index = index;
			}

			void Update()
			{
				op.isDone = true;
				StandInEngine.loadedScene = index;
				Debug.Log("Scene " + index + " loaded");
				Destroy(gameObject);
			}
		}
	}
}
