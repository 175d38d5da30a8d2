// Stand-in for the Unity engine (UnityEngine), which cannot run here: only the members that the game calls,
// plus EngineLoop, through which the host runs frames as Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public class SerializeField : Attribute {}

	/// <summary>
	/// No equality operator is defined, so a destroyed object still differs from null. In Unity, a
	/// destroyed object compares equal to null.
	/// </summary>
	public class Object {
		public virtual string name { get; set; }

		// Fresh components with the original's serialized fields; references inside the copied object point at the copy.
		public static GameObject Instantiate(GameObject original, Transform parent = null) {
			Dictionary<object, object> map = new Dictionary<object, object>();
			GameObject copy = cloneTree(original, map);
			foreach (KeyValuePair<object, object> pair in map) {
				if (!(pair.Key is Component) || pair.Key is Transform) continue;
				foreach (FieldInfo f in pair.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
					if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
					object value = f.GetValue(pair.Key);
					f.SetValue(pair.Value, value != null && map.TryGetValue(value, out object mapped) ? mapped : value);
				}
			}
			copy.transform.SetParent(parent, false);
			return copy;
		}

		static GameObject cloneTree(GameObject original, Dictionary<object, object> map) {
			GameObject copy = new GameObject(original.name);
			copy.SetActive(original.activeSelf);
			copy.transform.localPosition = original.transform.localPosition;
			copy.transform.localScale = original.transform.localScale;
			map[original] = copy;
			map[original.transform] = copy.transform;
			foreach (Component c in original.components.Skip(1)) {
				map[c] = copy.add((Component)Activator.CreateInstance(c.GetType()));
			}
			foreach (Transform child in original.transform.children) {
				cloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
			}
			return copy;
		}

		/// <summary>
		/// Objects are removed at once, where Unity destroys them at the end of the current frame.
		/// A destroyed component gets no OnDestroy here.
		/// </summary>
		public static void Destroy(Object obj) {
			if (obj is Component c) {
				c.gameObject.components.Remove(c);
				return;
			}
			GameObject go = (GameObject)obj;
			foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
			foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>()) {
				if (b.started) EngineLoop.call(b, "OnDestroy");
			}
			go.SetActive(false);
			go.transform.SetParent(null);
			GameObject.scene.Remove(go);
		}

		public static T[] FindObjectsOfType<T>() where T : Component {
			return GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
		}
	}

	public class GameObject : Object {
		internal static List<GameObject> scene = new List<GameObject>();
		internal List<Component> components = new List<Component>();
		public Transform transform;
		public bool activeSelf { get; private set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public GameObject(string name = "New Game Object") {
			this.name = name;
			transform = AddComponent<Transform>();
			scene.Add(this);
		}

		/// <summary>
		/// Only the flag changes: no OnEnable or OnDisable is sent, and Awake waits for the next
		/// step. Unity calls these at once.
		/// </summary>
		public void SetActive(bool value) { activeSelf = value; }
		public T AddComponent<T>() where T : Component, new() { return (T)add(new T()); }
		public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }

		internal Component add(Component c) {
			c.gameObject = this;
			components.Add(c);
			return c;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
	}

	// Positions only: parents add their position, neither rotation nor scale.
	public class Transform : Component {
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1, 1, 1);
		public Transform parent { get; private set; }
		internal List<Transform> children = new List<Transform>();

		public Vector3 position {
			get => parent == null ? localPosition : parent.position + localPosition;
			set => localPosition = parent == null ? value : value - parent.position;
		}

		public void SetParent(Transform newParent, bool worldPositionStays = true) {
			Vector3 world = position;
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays) position = world;
		}
	}

	public class MonoBehaviour : Component {
		internal bool started;

		public void StartCoroutine(IEnumerator routine) {
			EngineLoop.resume(new EngineLoop.Coroutine { owner = this, routine = routine });
		}
	}

	// The player loop: a fixed 1/60 s step scaled by Time.timeScale, calling the scripts by name as Unity does.
	public static class EngineLoop {
		internal class Coroutine {
			public MonoBehaviour owner;
			public IEnumerator routine;
			public int frame;
			public float resumeAt;
		}

		static List<Coroutine> coroutines = new List<Coroutine>();
		static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		static int frame;

		// A new scene: every object of the last one is destroyed and the clock starts again.
		public static void load() {
			foreach (GameObject go in GameObject.scene.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
			coroutines.Clear();
			DG.Tweening.DOTween.running.Clear();
			Time.timeScale = 1;
			Time.timeSinceLevelLoad = 0;
		}

		// Takes an object and its children out of the scene, as a prefab asset is kept.
		public static GameObject prefab(GameObject obj) {
			GameObject.scene.Remove(obj);
			foreach (Transform child in obj.transform.children) prefab(child.gameObject);
			return obj;
		}

		public static void step() {
			frame++;
			Time.deltaTime = Time.timeScale / 60f;
			Time.timeSinceLevelLoad += Time.deltaTime;
			foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) {
				if (!b.gameObject.activeInHierarchy || !b.gameObject.components.Contains(b)) continue;
				// Awake and Start come together on an object's first active frame. Unity calls
				// Awake when the object is created or first activated, and Start just before its
				// first Update.
				if (!b.started) {
					b.started = true;
					call(b, "Awake");
					call(b, "Start");
				}
				call(b, "Update");
			}
			foreach (Coroutine c in coroutines.ToArray()) {
				if (!c.owner.gameObject.activeInHierarchy) coroutines.Remove(c);
				else if (c.frame < frame && Time.timeSinceLevelLoad >= c.resumeAt) resume(c);
			}
			DG.Tweening.DOTween.update(Time.deltaTime);
			Input.touches = new Touch[0];
			Input.keysDown.Clear();
		}

		// The application is sent to the background (true) or brought back (false).
		public static void pause(bool pauseStatus) {
			foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) call(b, "OnApplicationPause", pauseStatus);
		}

		internal static void resume(Coroutine c) {
			coroutines.Remove(c);
			if (!c.routine.MoveNext()) return;
			c.frame = frame;
			c.resumeAt = Time.timeSinceLevelLoad + (c.routine.Current is WaitForSeconds w ? w.seconds : 0);
			coroutines.Add(c);
		}

		internal static void call(MonoBehaviour b, string name, params object[] args) {
			(Type, string) key = (b.GetType(), name);
			if (!methods.TryGetValue(key, out MethodInfo m)) {
				methods[key] = m = key.Item1.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			}
			try {
				m?.Invoke(b, args);
			} catch (TargetInvocationException e) {
				Debug.Log(e.InnerException);
			}
		}
	}

	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
		public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 one => new Vector3(1, 1, 1);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 down => new Vector3(0, -1, 0);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => a * d;
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
	}

	public static class Mathf {
		public static float Abs(float f) => Math.Abs(f);
		public static float Pow(float f, float p) => (float)Math.Pow(f, p);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float Max(float a, float b) => Math.Max(a, b);
	}

	public static class Random {
		static System.Random random = new System.Random();
		public static int Range(int min, int max) => random.Next(min, max);
	}

	public static class Debug {
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine(message); }
	}

	public static class Time {
		public static float deltaTime;
		public static float timeScale = 1;
		public static float timeSinceLevelLoad;
	}

	public static class Application {
		/// <summary>
		/// Setting it changes nothing here; frames come only from EngineLoop.step.
		/// </summary>
		public static int targetFrameRate;
	}

	public static class Screen {
		/// <summary>
		/// Fixed at 720 by 1280, where Unity reports the real window size.
		/// </summary>
		public static int width = 720;
		public static int height = 1280;
	}

	// Orthographic only; screen pixels have their origin at the bottom left.
	public class Camera : Component {
		public float orthographicSize = 5;
		public float aspect => (float)Screen.width / Screen.height;

		public Vector3 ScreenToWorldPoint(Vector3 p) {
			Vector3 c = transform.position;
			return new Vector3(c.x + (p.x / Screen.width - 0.5f) * 2 * orthographicSize * aspect, c.y + (p.y / Screen.height - 0.5f) * 2 * orthographicSize, c.z + p.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 p) {
			Vector3 c = transform.position;
			return new Vector3(((p.x - c.x) / (2 * orthographicSize * aspect) + 0.5f) * Screen.width, ((p.y - c.y) / (2 * orthographicSize) + 0.5f) * Screen.height, p.z - c.z);
		}
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
	public enum KeyCode { P }

	public struct Touch {
		public Vector2 position;
		public TouchPhase phase;
	}

	// Fed by the host before each frame; the mouse follows the first touch, as on a phone.
	public static class Input {
		public static Touch[] touches = new Touch[0];
		public static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		public static int touchCount => touches.Length;
		public static Vector3 mousePosition => touches.Length > 0 ? touches[0].position : new Vector2();
		public static Touch GetTouch(int index) => touches[index];
		public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
		/// <summary>
		/// The button number is ignored, so any touch counts as every button held.
		/// </summary>
		public static bool GetMouseButton(int button) => touches.Length > 0;
	}

	public class AudioClip : Object {}

	// Play prints what it plays: that is how a player hears the game here.
	public class AudioSource : Component {
		public AudioClip clip;
		public float pitch = 1;
		public float volume = 1;
		public Audio.AudioMixerGroup outputAudioMixerGroup;
		/// <summary>
		/// isPlaying stays true until Stop, where in Unity it turns false once the clip has
		/// finished.
		/// </summary>
		public bool isPlaying { get; private set; }

		public void Play() {
			isPlaying = true;
			Console.WriteLine($"play {clip?.name} pitch {pitch:0.##} volume {volume:0.##}");
		}

		public void Stop() { isPlaying = false; }
	}

	public class WaitForSeconds {
		public float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	// Resumed on the next frame, like null.
	public class WaitForEndOfFrame {}

	public class Sprite : Object {}

	public class SpriteRenderer : Component {
		public Sprite sprite;
	}

	// No animations are played here.
	public class Animator : Component {
		public void SetTrigger(string name) {}
	}

	public class ParticleSystem : Component {
		public bool isPlaying;
		public void Play() { isPlaying = true; }
	}

	public struct RaycastHit2D {
		public Vector2 point;
	}

	public class TextAsset : Object {
		public string text;
	}

	// Reads the Resources folder beside the program; only text assets are kept there.
	public static class Resources {
		/// <summary>
		/// Any type other than TextAsset gives null here, while Unity loads other asset types too.
		/// </summary>
		public static T Load<T>(string path) where T : Object {
			string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
			string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
			return file == null ? null : new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file) } as T;
		}
	}

	public static class JsonUtility {
		public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
	}
}

namespace UnityEngine.UI {
	public class Text : Component {
		public string text;
	}
}

namespace UnityEngine.Audio {
	public class AudioMixerGroup : Object {}
}
