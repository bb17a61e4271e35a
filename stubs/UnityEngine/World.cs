// Stand-in for the engine's object bookkeeping: the live objects, the component lifecycle (Awake,
// OnEnable, Start, OnDisable, OnDestroy), deferred destruction, Instantiate's copy and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityStandIn
{
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<UnityEngine.Object> pendingDestroy = new List<UnityEngine.Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        // While above zero (a scene or a copy being built), Awake and OnEnable wait.
        internal static int suspended;

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Assembly standIn = typeof(World).Assembly;

        internal static void Clear()
        {
            foreach (var go in objects.ToArray()) DestroyNow(go);
            objects.Clear();
            components.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            suspended = 0;
        }

        internal static IEnumerable<T> Find<T>() where T : UnityEngine.Object
        {
            if (typeof(T) == typeof(GameObject))
                return objects.Where(g => g.activeInHierarchy).Cast<T>().ToList();
            return components.Where(c => !c.destroyed && c.owner.activeInHierarchy).OfType<T>().ToList();
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsAbstract);
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static object Call(Component c, string name, object arg = null)
        {
            var method = Method(c.GetType(), name);
            if (method == null) return null;
            try
            {
                return method.Invoke(c, method.GetParameters().Length == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static Component Create(Type type, GameObject owner)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = owner;
            owner.components.Add(component);
            components.Add(component);
            return component;
        }

        static bool Enabled(Component c) => !(c is Behaviour b) || b.enabled;

        // Brings a component's lifecycle in line with its object's state.
        internal static void Refresh(Component c)
        {
            if (suspended > 0 || c.destroyed) return;
            if (!c.owner.activeInHierarchy)
            {
                Disable(c);
                return;
            }
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, "Awake");
                if (c.destroyed) return;
                if (Method(c.GetType(), "Start") != null) c.startPending = true;
            }
            if (!Enabled(c))
            {
                Disable(c);
            }
            else if (!c.enableCalled)
            {
                c.enableCalled = true;
                Call(c, "OnEnable");
            }
        }

        // OnDisable once, if OnEnable was called.
        static void Disable(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            Call(c, "OnDisable");
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Refresh(c);
            foreach (var child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void RunStarts()
        {
            // Starts may add components whose own Start then runs in this same pass.
            for (int round = 0; round < 10; round++)
            {
                var ready = components.Where(c => c.startPending && !c.destroyed && c.owner.activeInHierarchy && Enabled(c)).ToList();
                if (ready.Count == 0) return;
                foreach (var c in ready)
                {
                    if (!c.startPending || c.destroyed) continue;
                    c.startPending = false;
                    c.started = true;
                    var result = Call(c, "Start");
                    if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
                }
            }
        }

        internal static void Broadcast(string name)
        {
            foreach (var c in components.ToArray())
            {
                if (c.destroyed || !c.awoken || c.startPending || !c.owner.activeInHierarchy || !Enabled(c)) continue;
                Call(c, name);
            }
        }

        internal static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(UnityEngine.Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = new List<Component>();
                Gather(go, all);
                foreach (var c in all)
                {
                    if (!c.destroyed) Disable(c);
                }
                foreach (var c in all)
                {
                    if (c.awoken && !c.destroyed) Call(c, "OnDestroy");
                }
                go.transform.DetachFromParent();
                MarkDestroyed(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                Disable(c);
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                c.owner.components.Remove(c);
                components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void Gather(GameObject go, List<Component> all)
        {
            all.AddRange(go.components);
            foreach (var child in go.transform.children) Gather(child.gameObject, all);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            objects.Remove(go);
            foreach (var c in go.components)
            {
                c.destroyed = true;
                components.Remove(c);
            }
            foreach (var child in go.transform.children.ToArray()) MarkDestroyed(child.gameObject);
        }

        // --- Instantiate ------------------------------------------------------

        internal static UnityEngine.Object Clone(UnityEngine.Object original)
        {
            if (original is ScriptableObject)
            {
                var asset = (UnityEngine.Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, new Dictionary<UnityEngine.Object, UnityEngine.Object>());
                return asset;
            }
            var source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
            suspended++;
            GameObject copy;
            try
            {
                copy = CloneObject(source, null, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map.ToList()) CopyFields(pair.Key, pair.Value, map);
            }
            finally
            {
                suspended--;
            }
            if (suspended == 0) RefreshTree(copy);
            return map[original];
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            var copy = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            copy.tag = source.tag;
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyPose(source.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = Create(c.GetType(), copy);
            }
            foreach (var child in source.transform.children) CloneObject(child.gameObject, copy.transform, map);
            return copy;
        }

        static void CopyFields(UnityEngine.Object from, UnityEngine.Object to, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            if (from is Transform) return;
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            for (var type = from.GetType(); type != null && !IsCoreBase(type); type = type.BaseType)
            {
                bool ours = type.Assembly == standIn;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((field.Attributes & FieldAttributes.NotSerialized) != 0 || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (!ours && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    // Only strings, value types, engine objects, and arrays or List<> of these are
                    // copied. A field holding a [Serializable] class keeps whatever the new
                    // instance was built with. Unity's Instantiate copies such fields by value.
                    if (!Copyable(field.FieldType)) continue;
                    field.SetValue(to, Map(field.GetValue(from), map));
                }
            }
        }

        static bool IsCoreBase(Type t) =>
            t == typeof(UnityEngine.Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static bool Copyable(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(t)
            || (t.IsArray && Copyable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0]));

        static object Map(object value, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            if (value is UnityEngine.Object obj) return map.TryGetValue(obj, out var copy) ? copy : obj;
            if (value is Array array)
            {
                var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(Map(array.GetValue(i), map), i);
                return result;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var result = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) result.Add(Map(item, map));
                return result;
            }
            return value;
        }

        // --- Coroutines -------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            co.frame = Time.frameCount;
            return co;
        }

        internal static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                if (co.frame == Time.frameCount || !co.Ready()) continue;
                co.frame = Time.frameCount;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void Step(Coroutine co)
        {
            co.wait = null;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = top.Current;
                if (co.wait is WaitForSeconds w) co.until = Time.time + w.seconds;
                else if (co.wait is WaitForSecondsRealtime r) co.until = Time.unscaledTime + r.seconds;
                return;
            }
            co.done = true;
        }
    }
}

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;

        internal bool Ready()
        {
            switch (wait)
            {
                case WaitForSeconds _: return Time.time >= until;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= until;
                // Any other yielded value resumes on the next frame here, another Coroutine
                // included. Unity instead waits until that coroutine has finished.
                default: return true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// In Unity, WaitForSecondsRealtime is a CustomYieldInstruction that works when yielded on its
    /// own. Here it derives from no yield class, and it is only waited for because Step and Ready
    /// check for its type.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
}
