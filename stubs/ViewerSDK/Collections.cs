// Stand-in for the viewer SDK's collection types (AList, AMap, Collections, Promise).
using System;
using System.Collections.Generic;
using System.Threading;

namespace renvalio.mapping3d.sdk.viewer
{
    public static class Collections
    {
        public static readonly Type TYPE_OBJECT = typeof(object);
        public static readonly Type TYPE_STRING = typeof(string);
    }

    public class AList<T>
    {
        private readonly List<T> items = new List<T>();

        public AList(Type type) { }

        public void add(T item) { items.Add(item); }

        public T get(int index) { return items[index]; }

        public int size() { return items.Count; }

        public T[] toArray() { return items.ToArray(); }
    }

    /// <summary>
    /// A string-keyed map that lists its keys in the order they were first set.
    /// </summary>
    public class AMap<T>
    {
        private readonly Dictionary<string, T> values = new Dictionary<string, T>();
        private readonly List<string> keys = new List<string>();

        public AMap(Type type) { }

        public void set(string key, T value)
        {
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = value;
        }

        public T get(string key)
        {
            T value;
            values.TryGetValue(key, out value);
            return value;
        }

        public AList<string> listKeys()
        {
            AList<string> list = new AList<string>(Collections.TYPE_STRING);
            foreach (string key in keys) list.add(key);
            return list;
        }
    }

    /// <summary>
    /// The answer to a viewer request. The in-process viewer answers at once, so waitFor returns it.
    /// </summary>
    public class Promise<T>
    {
        private static int lastId = 0;

        private readonly int id;
        private readonly T value;

        public Promise(T value)
        {
            this.id = Interlocked.Increment(ref lastId);
            this.value = value;
        }

        public int getId() { return id; }

        public T waitFor() { return value; }
    }
}
