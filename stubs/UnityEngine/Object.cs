// Stand-in for the Unity engine (UnityEngine.dll): a plain replacement, written from its callers in this
// project, so that the scripts run under Mono. Only the members that the project calls, with Unity's names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private string _name;
		internal bool destroyed;

		public string name
		{
			get { Component c = this as Component; return c != null ? c.gameObject.name : _name; }
			set { Component c = this as Component; if (c != null) c.gameObject.name = value; else _name = value; }
		}

		/// <summary>
		/// Empty here: Unity keeps the object through scene loads, and this stub has no scenes to
		/// load.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		/// <summary>Destroys at once: OnDestroy of the behaviours below a GameObject, which leaves its parent.</summary>
		public static void Destroy(Object obj)
		{
			if (obj == null || obj.destroyed) return;
			GameObject go = obj as GameObject;
			if (go != null)
			{
				for (int i = go.transform.childCount - 1; i >= 0; i--) Destroy(go.transform.GetChild(i).gameObject);
				foreach (Component c in go.components.ToArray())
				{
					if (!(c is Transform)) Destroy(c);
				}
				go.transform.SetParent(null);
			}
			else if (obj is Component)
			{
				Component c = (Component)obj;
				c.gameObject.components.Remove(c);
				MonoBehaviour b = obj as MonoBehaviour;
				if (b != null)
				{
					b.StopAllCoroutines();
					StandInHost.behaviours.Remove(b);
					b.SendMessageByName("OnDestroy");
				}
			}
			// Only a flag: Unity's == reports a destroyed object as null, but this stub defines no
			// such operator, so references to it stay non-null.
			obj.destroyed = true;
		}

		/// <summary>Clones a GameObject with its children and components; public fields are copied, and
		/// references into the cloned tree point at the clones.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			GameObject source = original is Component ? ((Component)(Object)original).gameObject : (GameObject)(Object)original;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = CloneTree(source, map);
			clone.name = source.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in map)
			{
				if (pair.Key is Component && !(pair.Key is Transform)) CopyFields((Component)pair.Key, (Component)pair.Value, map);
			}
			foreach (Object o in map.Values)
			{
				// Awake runs here, as in AddComponent, even on inactive GameObjects; Unity holds
				// it back until the GameObject first becomes active.
				if (o is MonoBehaviour) StandInHost.Register((MonoBehaviour)o);
			}
			return (T)map[original];
		}

		private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(source.name, source.transform is RectTransform ? new Type[] { typeof(RectTransform) } : new Type[0]);
			go.activeSelf = source.activeSelf;
			map[source] = go;
			map[source.transform] = go.transform;
			go.transform.CopyLayout(source.transform);
			foreach (Component c in source.components)
			{
				if (c is Transform) continue;
				Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.gameObject = go;
				go.components.Add(copy);
				map[c] = copy;
				if (c is Behaviour) ((Behaviour)copy).enabled = ((Behaviour)c).enabled;
			}
			for (int i = 0; i < source.transform.childCount; i++)
			{
				CloneTree(source.transform.GetChild(i).gameObject, map).transform.SetParent(go.transform, false);
			}
			return go;
		}

		private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
		{
			for (Type t = source.GetType(); t != typeof(Component); t = t.BaseType)
			{
				// Only public fields are copied, and by reference: Unity also copies private
				// SerializeField fields and gives the clone its own copy of serialized lists and
				// classes.
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized) continue;
					object value = f.GetValue(source);
					Object obj = value as Object;
					Array array = value as Array;
					if (obj != null && map.ContainsKey(obj)) value = map[obj];
					else if (array != null && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
					{
						Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
						for (int i = 0; i < array.Length; i++)
						{
							Object item = array.GetValue(i) as Object;
							copy.SetValue(item != null && map.ContainsKey(item) ? map[item] : item, i);
						}
						value = copy;
					}
					f.SetValue(target, value);
				}
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelf = true;

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
			t.gameObject = this;
			this.components.Add(t);
			foreach (Type type in components)
			{
				if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
			}
		}

		public Transform transform { get { return (Transform)components[0]; } }

		public bool activeInHierarchy
		{
			get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		/// <summary>
		/// Only sets the flag: Unity also calls OnEnable or OnDisable on the behaviours below.
		/// </summary>
		public void SetActive(bool value) { activeSelf = value; }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			if (c is MonoBehaviour) StandInHost.Register((MonoBehaviour)c);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			return components.Find(c => type.IsInstanceOfType(c));
		}

		/// <summary>Self first, then the children depth first; inactive GameObjects are left out.</summary>
		public T[] GetComponentsInChildren<T>()
		{
			List<T> result = new List<T>();
			collect(this, result);
			return result.ToArray();
		}

		private static void collect<T>(GameObject go, List<T> result)
		{
			if (!go.activeInHierarchy) return;
			foreach (Component c in go.components)
			{
				if (c is T) result.Add((T)(object)c);
			}
			for (int i = 0; i < go.transform.childCount; i++) collect(go.transform.GetChild(i).gameObject, result);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
	}

	public class Behaviour : Component
	{
		private bool _enabled = true;
		/// <summary>
		/// No OnEnable or OnDisable calls here, unlike Unity.
		/// </summary>
		public bool enabled { get { return _enabled; } set { _enabled = value; } }
	}

	public sealed class Coroutine
	{
		internal IEnumerator routine;
		internal string methodName;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		/// <summary>Unity's messages (Awake, Start, Update, OnDestroy) are found by name up the class chain.</summary>
		internal object SendMessageByName(string message)
		{
			for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m == null) continue;
				try
				{
					return m.Invoke(this, null);
				}
				catch (TargetInvocationException e)
				{
					Debug.LogError(e.InnerException);
					return null;
				}
			}
			return null;
		}

		public Coroutine StartCoroutine(IEnumerator routine) { return start(routine, null); }

		public Coroutine StartCoroutine(string methodName) { return start((IEnumerator)SendMessageByName(methodName), methodName); }

		private Coroutine start(IEnumerator routine, string methodName)
		{
			Coroutine co = new Coroutine { routine = routine, methodName = methodName };
			coroutines.Add(co);
			Step(co);
			return co;
		}

		/// <summary>Runs a coroutine up to its next yield; every yield waits for the next step.</summary>
		internal void Step(Coroutine co)
		{
			bool more = false;
			try
			{
				more = co.routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogError(e);
			}
			if (!more) coroutines.Remove(co);
		}

		public void StopCoroutine(string methodName) { coroutines.RemoveAll(c => c.methodName == methodName); }

		public void StopAllCoroutines() { coroutines.Clear(); }
	}
}
