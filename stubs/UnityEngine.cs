// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement). It is not Unity:
// it holds only the members that the game's scripts and the host call, runs headless, and its frame loop is
// driven by the host one Engine.Frame () at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		string objectName;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		static bool Alive (Object o)
		{
			return !ReferenceEquals (o, null) && !o.destroyed;
		}

		public static implicit operator bool (Object o) { return Alive (o); }

		public static bool operator == (Object a, Object b)
		{
			if (!Alive (a) || !Alive (b))
				return !Alive (a) && !Alive (b);
			return ReferenceEquals (a, b);
		}

		public static bool operator != (Object a, Object b) { return !(a == b); }

		public override bool Equals (object o) { return ReferenceEquals (this, o); }

		public override int GetHashCode () { return base.GetHashCode (); }

		public static T Instantiate<T> (T original) where T : Object
		{
			Transform t = Root (original).transform;
			return Instantiate (original, t.position, t.rotation, null);
		}

		public static T Instantiate<T> (T original, Transform parent) where T : Object
		{
			Transform t = Root (original).transform;
			return Instantiate (original, t.position, t.rotation, parent);
		}

		public static T Instantiate<T> (T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return Instantiate (original, position, rotation, null);
		}

		/// <summary>
		/// Clones the whole hierarchy, then copies each component's public fields, pointing those
		/// that refer into the original hierarchy at the clone's own parts.
		/// </summary>
		public static T Instantiate<T> (T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			Dictionary<object, object> map = new Dictionary<object, object> (ReferenceEqualityComparer.Instance);
			GameObject clone = Clone (Root (original), parent, map);
			clone.transform.position = position;
			clone.transform.rotation = rotation;
			foreach (KeyValuePair<object, object> pair in map.ToList ()) {
				if (pair.Key is Component && !(pair.Key is Transform)) {
					// Only public fields are copied, unlike Unity, which also copies private
					// fields marked SerializeField.
					foreach (FieldInfo f in pair.Key.GetType ().GetFields (BindingFlags.Public | BindingFlags.Instance))
						f.SetValue (pair.Value, Remap (f.GetValue (pair.Key), map));
				}
			}
			return (T)map [original];
		}

		static GameObject Root (Object o)
		{
			return o as GameObject ?? ((Component)o).gameObject;
		}

		static GameObject Clone (GameObject source, Transform parent, Dictionary<object, object> map)
		{
			// The clone keeps the source's name unchanged, unlike Unity, which appends "(Clone)"
			// to an instantiated object's name.
			GameObject clone = new GameObject (source.name);
			clone.active = source.active;
			clone.layer = source.layer;
			clone.tag = source.tag;
			clone.transform.position = source.transform.position;
			clone.transform.rotation = source.transform.rotation;
			clone.transform.localScale = source.transform.localScale;
			clone.transform.SetParent (parent);
			map [source] = clone;
			map [source.transform] = clone.transform;
			foreach (Component c in source.components)
				if (!(c is Transform))
					map [c] = clone.AddComponent (c.GetType ());
			foreach (Transform child in source.transform)
				Clone (child.gameObject, clone.transform, map);
			return clone;
		}

		static object Remap (object value, Dictionary<object, object> map)
		{
			object mapped;
			if (value != null && map.TryGetValue (value, out mapped))
				return mapped;
			if (value is Array) {
				Array a = (Array)value;
				Array copy = Array.CreateInstance (a.GetType ().GetElementType (), a.Length);
				for (int i = 0; i < a.Length; i++)
					copy.SetValue (Remap (a.GetValue (i), map), i);
				return copy;
			}
			if (value is IList && value.GetType ().IsGenericType) {
				IList copy = (IList)Activator.CreateInstance (value.GetType ());
				foreach (object o in (IList)value)
					copy.Add (Remap (o, map));
				return copy;
			}
			return value;
		}

		/// <summary>
		/// Takes effect at the frame's end.
		/// </summary>
		public static void Destroy (Object o)
		{
			if (o)
				Engine.doomed.Add (o);
		}

		public static T FindObjectOfType<T> () where T : Object
		{
			return FindObjectsOfType<T> ().FirstOrDefault ();
		}

		public static T [] FindObjectsOfType<T> () where T : Object
		{
			return Engine.objects.Where (g => g.activeInHierarchy).SelectMany (g => g.components.OfType<T> ()).ToArray ();
		}
	}

	public class GameObject : Object
	{
		internal List<Component> components = new List<Component> ();
		internal bool active = true;
		public int layer;
		public string tag = "Untagged";

		public GameObject (string name)
		{
			this.name = name;
			transform = AddComponent<Transform> ();
			Engine.objects.Add (this);
		}

		public Transform transform { get; private set; }

		public bool activeSelf { get { return active; } }

		public bool activeInHierarchy {
			get { return active && (ReferenceEquals (transform.parent, null) || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive (bool value)
		{
			active = value;
		}

		public bool CompareTag (string t)
		{
			return tag == t;
		}

		public T AddComponent<T> () where T : Component
		{
			return (T)AddComponent (typeof (T));
		}

		public Component AddComponent (Type type)
		{
			Component c = (Component)Activator.CreateInstance (type);
			c.gameObject = this;
			components.Add (c);
			return c;
		}

		public T GetComponent<T> ()
		{
			return components.OfType<T> ().FirstOrDefault ();
		}

		public T GetComponentInChildren<T> ()
		{
			return GetComponentsInChildren<T> ().FirstOrDefault ();
		}

		public T [] GetComponentsInChildren<T> ()
		{
			// Inactive descendants are included here, unlike Unity, whose GetComponentsInChildren
			// skips them unless it is asked to include inactive ones.
			return transform.GetComponentsInChildren<Transform> ().SelectMany (t => t.gameObject.components.OfType<T> ()).ToArray ();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

		public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }

		public bool CompareTag (string t) { return gameObject.CompareTag (t); }

		public T GetComponent<T> () { return gameObject.GetComponent<T> (); }

		public T GetComponentInChildren<T> () { return gameObject.GetComponentInChildren<T> (); }

		public T [] GetComponentsInChildren<T> ()
		{
			if (typeof (T) == typeof (Transform))
				return Descendants ().Cast<T> ().ToArray ();
			return gameObject.GetComponentsInChildren<T> ();
		}

		IEnumerable<Transform> Descendants ()
		{
			yield return transform;
			foreach (Transform child in transform.children)
				foreach (Transform t in child.Descendants ())
					yield return t;
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal List<Transform> children = new List<Transform> ();
		Vector3 worldPosition;
		Transform parentTransform;
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		/// <summary>
		/// Children move with their parent.
		/// </summary>
		public Vector3 position {
			get { return worldPosition; }
			set {
				Vector3 delta = value - worldPosition;
				worldPosition = value;
				foreach (Transform child in children)
					child.position = child.position + delta;
			}
		}

		public Transform parent { get { return parentTransform; } set { SetParent (value); } }

		public void SetParent (Transform p)
		{
			if (!ReferenceEquals (parentTransform, null))
				parentTransform.children.Remove (this);
			parentTransform = p;
			if (!ReferenceEquals (p, null))
				p.children.Add (this);
		}

		public int childCount { get { return children.Count; } }

		public Transform GetChild (int index) { return children [index]; }

		public IEnumerator GetEnumerator () { return children.ToList ().GetEnumerator (); }
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine (IEnumerator routine)
		{
			Engine.Routine r = new Engine.Routine { owner = this, body = routine };
			Engine.Step (r);
			return new Coroutine { routine = r };
		}

		public void StopCoroutine (Coroutine c)
		{
			Engine.routines.Remove (c.routine);
		}
	}

	public class Coroutine
	{
		internal Engine.Routine routine;
	}

	public class WaitForSeconds
	{
		public float seconds;

		public WaitForSeconds (float seconds) { this.seconds = seconds; }
	}

	public class WaitForEndOfFrame
	{
	}

	/// <summary>
	/// The frame loop, run by the host one frame a call, and the scenes it can load.
	/// </summary>
	public static class Engine
	{
		public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action> ();
		internal static List<GameObject> objects = new List<GameObject> ();
		internal static List<Object> doomed = new List<Object> ();
		internal static string sceneToLoad;
		internal static List<Routine> routines = new List<Routine> ();
		static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo> ();
		static bool endOfFrame;
		internal static int frameCount;

		internal class Routine
		{
			public MonoBehaviour owner;
			public IEnumerator body;
			public int frame;
			public float time;
			public bool atEnd;
		}

		public static void Frame ()
		{
			frameCount++;
			Time.time += Time.deltaTime;
			List<MonoBehaviour> behaviours = Object.FindObjectsOfType<MonoBehaviour> ().Where (b => b.enabled).ToList ();
			foreach (MonoBehaviour b in behaviours) {
				if (!b.started) {
					b.started = true;
					Call (b, "Start");
				}
			}
			foreach (MonoBehaviour b in behaviours)
				if (b && b.enabled && b.gameObject.activeInHierarchy)
					Call (b, "Update");
			Resume (false);
			endOfFrame = true;
			Resume (true);
			endOfFrame = false;
			foreach (Object o in doomed.ToList ())
				Kill (o);
			doomed.Clear ();
			if (sceneToLoad != null) {
				string scene = sceneToLoad;
				sceneToLoad = null;
				foreach (GameObject g in objects.ToList ())
					Kill (g);
				routines.Clear ();
				scenes [scene] ();
			}
		}

		static void Kill (Object o)
		{
			GameObject g = o as GameObject;
			if (g != null) {
				foreach (Transform child in g.transform)
					Kill (child.gameObject);
				foreach (Component c in g.components)
					c.destroyed = true;
				g.transform.SetParent (null);
				objects.Remove (g);
			}
			o.destroyed = true;
		}

		/// <summary>
		/// Start and Update are found by name whatever their access; a Start that returns
		/// IEnumerator runs as a coroutine.
		/// </summary>
		static void Call (MonoBehaviour b, string name)
		{
			MethodInfo m;
			string key = b.GetType ().FullName + "." + name;
			if (!methods.TryGetValue (key, out m))
				methods [key] = m = b.GetType ().GetMethod (name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (m == null)
				return;
			try {
				IEnumerator routine = m.Invoke (b, null) as IEnumerator;
				if (routine != null)
					b.StartCoroutine (routine);
			} catch (TargetInvocationException e) {
				Console.Error.WriteLine (e.InnerException);
			}
		}

		internal static void Step (Routine r)
		{
			bool more = false;
			try {
				more = r.body.MoveNext ();
			} catch (Exception e) {
				Console.Error.WriteLine (e);
			}
			routines.Remove (r);
			if (!more)
				return;
			r.frame = frameCount + 1;
			r.time = 0;
			r.atEnd = r.body.Current is WaitForEndOfFrame;
			if (r.atEnd && !endOfFrame)
				r.frame = frameCount;
			if (r.body.Current is WaitForSeconds)
				r.time = Time.time + ((WaitForSeconds)r.body.Current).seconds;
			routines.Add (r);
		}

		/// <summary>
		/// Coroutines of a destroyed or inactive object stop.
		/// </summary>
		static void Resume (bool atEnd)
		{
			foreach (Routine r in routines.ToList ()) {
				if (r.atEnd != atEnd || r.frame > frameCount || r.time > Time.time || !routines.Contains (r))
					continue;
				if (r.owner && r.owner.gameObject.activeInHierarchy)
					Step (r);
				else
					routines.Remove (r);
			}
		}
	}

	public static class Time
	{
		/// <summary>
		/// Each frame advances exactly 0.02 seconds, unlike Unity, where deltaTime is the measured
		/// length of the last frame.
		/// </summary>
		public static float deltaTime { get { return 0.02f; } }

		public static float time { get; internal set; }
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero { get { return new Vector3 (0, 0, 0); } }
		public static Vector3 one { get { return new Vector3 (1, 1, 1); } }
		public static Vector3 up { get { return new Vector3 (0, 1, 0); } }
		public static Vector3 down { get { return new Vector3 (0, -1, 0); } }

		public float this [int i] { get { return i == 0 ? x : i == 1 ? y : z; } }

		public float magnitude { get { return (float)Math.Sqrt (x * x + y * y + z * z); } }

		public static Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator * (Vector3 a, float d) { return new Vector3 (a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator / (Vector3 a, float d) { return new Vector3 (a.x / d, a.y / d, a.z / d); }

		public static float Distance (Vector3 a, Vector3 b) { return (a - b).magnitude; }

		public static Vector3 MoveTowards (Vector3 current, Vector3 target, float maxDistanceDelta)
		{
			Vector3 d = target - current;
			float m = d.magnitude;
			if (m <= maxDistanceDelta || m == 0)
				return target;
			return current + d / m * maxDistanceDelta;
		}
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public static Quaternion identity { get { return new Quaternion { w = 1 }; } }
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color (float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }

		public static Color white { get { return new Color (1, 1, 1); } }
	}

	public struct Ray
	{
		public Vector3 origin, direction;

		public Ray (Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
	}

	public struct RaycastHit
	{
		public Collider collider;
	}

	public static class Mathf
	{
		public static int Clamp (int value, int min, int max) { return Math.Max (min, Math.Min (max, value)); }
		public static float Clamp (float value, float min, float max) { return Math.Max (min, Math.Min (max, value)); }
		public static float Round (float f) { return (float)Math.Round (f); }
		public static float Max (float a, float b) { return Math.Max (a, b); }
		public static float Lerp (float a, float b, float t) { return a + (b - a) * Clamp (t, 0f, 1f); }
	}

	public static class Random
	{
		static System.Random generator = new System.Random ();

		public static void InitState (int seed) { generator = new System.Random (seed); }

		/// <summary>
		/// max is exclusive.
		/// </summary>
		public static int Range (int min, int max) { return max > min ? generator.Next (min, max) : min; }

		public static float Range (float min, float max) { return min + (float)generator.NextDouble () * (max - min); }
	}

	public enum RuntimePlatform { LinuxPlayer, Android }

	public static class Application
	{
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

		/// <summary>
		/// Only prints the address, unlike Unity, which opens it in the system's browser.
		/// </summary>
		public static void OpenURL (string url) { Console.WriteLine ("open " + url); }
	}

	/// <summary>
	/// Kept in PlayerPrefs.txt in the working folder, read on first use and written on each change.
	/// </summary>
	public static class PlayerPrefs
	{
		const string file = "PlayerPrefs.txt";
		static Dictionary<string, int> values;

		static Dictionary<string, int> Values {
			get {
				if (values == null) {
					values = new Dictionary<string, int> ();
					if (File.Exists (file))
						foreach (string line in File.ReadAllLines (file))
							values [line.Split ('=') [0]] = int.Parse (line.Split ('=') [1]);
				}
				return values;
			}
		}

		static void Save () { File.WriteAllLines (file, Values.Select (p => p.Key + "=" + p.Value)); }

		public static int GetInt (string key, int defaultValue = 0)
		{
			int value;
			return Values.TryGetValue (key, out value) ? value : defaultValue;
		}

		public static void SetInt (string key, int value) { Values [key] = value; Save (); }

		public static void DeleteKey (string key) { Values.Remove (key); Save (); }

		public static void DeleteAll () { Values.Clear (); Save (); }
	}

	/// <summary>
	/// The pointer and its left button, set by the host; Down and Up are true in the one frame
	/// after the change.
	/// </summary>
	public static class Input
	{
		static int downFrame = -1, upFrame = -1;
		public static Vector3 mousePosition;

		public static void SetMouseButton (bool down)
		{
			if (down)
				downFrame = Engine.frameCount + 1;
			else
				upFrame = Engine.frameCount + 1;
		}

		/// <summary>
		/// Only the left button (0) is ever reported, unlike Unity, which also reports buttons 1
		/// and 2.
		/// </summary>
		public static bool GetMouseButtonDown (int button) { return button == 0 && downFrame == Engine.frameCount; }

		public static bool GetMouseButtonUp (int button) { return button == 0 && upFrame == Engine.frameCount; }
	}

	public class Collider : Component
	{
	}

	public class BoxCollider : Collider
	{
		public Vector3 size = Vector3.one;
	}

	public static class Physics
	{
		public static bool Raycast (Ray ray, out RaycastHit hit)
		{
			return Raycast (ray.origin, ray.direction, out hit);
		}

		/// <summary>
		/// The nearest hit among the active BoxColliders.
		/// </summary>
		public static bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hit)
		{
			hit = new RaycastHit ();
			float best = float.MaxValue;
			foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider> ()) {
				float near = 0, far = float.MaxValue;
				for (int i = 0; i < 3; i++) {
					// The box is just its size around the object's position, and the object's
					// rotation and scale are ignored, unlike Unity's BoxCollider.
					float lo = box.transform.position [i] - box.size [i] / 2, hi = lo + box.size [i];
					if (direction [i] == 0) {
						if (origin [i] < lo || origin [i] > hi)
							far = -1;
						continue;
					}
					float t1 = (lo - origin [i]) / direction [i], t2 = (hi - origin [i]) / direction [i];
					near = Math.Max (near, Math.Min (t1, t2));
					far = Math.Min (far, Math.Max (t1, t2));
				}
				if (near <= far && near < best) {
					best = near;
					hit.collider = box;
				}
			}
			return hit.collider != null;
		}
	}

	/// <summary>
	/// A plain top-down view: screen (x, y) is world (x, z), and depth is the height below the camera.
	/// </summary>
	public class Camera : Behaviour
	{
		public float nearClipPlane = 0.3f;

		public static Camera main {
			get { return FindObjectsOfType<Camera> ().FirstOrDefault (c => c.enabled && c.CompareTag ("MainCamera")); }
		}

		/// <summary>
		/// The ray starts at the camera's height straight above world (p.x, p.y) and points down,
		/// whatever the camera's rotation, unlike Unity, where the ray follows the camera's
		/// rotation and projection.
		/// </summary>
		public Ray ScreenPointToRay (Vector3 p) { return new Ray (new Vector3 (p.x, transform.position.y, p.y), Vector3.down); }

		public Vector3 WorldToScreenPoint (Vector3 w) { return new Vector3 (w.x, w.z, transform.position.y - w.y); }

		public Vector3 ScreenToWorldPoint (Vector3 s) { return new Vector3 (s.x, transform.position.y - s.z, s.y); }
	}

	public class Canvas : Behaviour
	{
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1;
		public bool blocksRaycasts = true;
	}

	public class Material : Object
	{
		Dictionary<string, Color> colors = new Dictionary<string, Color> ();

		public void SetColor (string property, Color color) { colors [property] = color; }

		public Color GetColor (string property) { return colors [property]; }
	}

	public class Sprite : Object
	{
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		/// <summary>
		/// Plays nothing, unlike Unity, which plays the clip.
		/// </summary>
		public void PlayOneShot (AudioClip clip) { }
	}

	public class Animator : Behaviour
	{
		Dictionary<string, bool> bools = new Dictionary<string, bool> ();

		/// <summary>
		/// Only stores the value and drives no animation, unlike Unity's Animator.
		/// </summary>
		public void SetBool (string name, bool value) { bools [name] = value; }

		public bool GetBool (string name) { bool value; return bools.TryGetValue (name, out value) && value; }
	}

	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute (string header) { }
	}
}

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		/// <summary>
		/// At the frame's end every scene object is destroyed and the scene that the host
		/// registered under that name is built.
		/// </summary>
		public static void LoadScene (string name) { Engine.sceneToLoad = name; }
	}
}

namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public string text = "";
		public Color color = Color.white;
	}

	public class Image : Behaviour
	{
		public Sprite sprite;
		public Color color = Color.white;
		public float fillAmount = 1;
	}

	public class Button : Behaviour
	{
		public bool interactable = true;
		public ButtonClickedEvent onClick = new ButtonClickedEvent ();

		public class ButtonClickedEvent
		{
			List<Action> listeners = new List<Action> ();

			public void AddListener (Action call) { listeners.Add (call); }

			public void Invoke () { foreach (Action call in listeners) call (); }
		}
	}
}
