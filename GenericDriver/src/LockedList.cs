/*
 * Wraps a List<T> so each member takes a lock on that inner list, making every single call atomic;
 * a sequence of calls, such as Find then Add, is not atomic as a whole.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GenericDriver
{
    /// <summary>
    /// A list that many threads may use at once. Enumeration walks a copy taken under the lock.
    /// </summary>
    [Serializable]
    public class LockedList<T> : IList<T>
    {
        /// <summary>
        /// The lock object for every member; it never leaves the class, so outside code cannot hold
        /// it.
        /// </summary>
        private readonly List<T> _list = new List<T>();

        public int Count
        {
            get { lock (_list) return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            // An index outside 0 to Count-1 throws as List<T> does.
            get { lock (_list) return _list[index]; }
            set { lock (_list) _list[index] = value; }
        }

        public void Add(T item)
        {
            lock (_list) _list.Add(item);
        }

        public void Insert(int index, T item)
        {
            lock (_list) _list.Insert(index, item);
        }

        public bool Remove(T item)
        {
            lock (_list) return _list.Remove(item);
        }

        public void RemoveAt(int index)
        {
            lock (_list) _list.RemoveAt(index);
        }

        public void RemoveRange(int index, int count)
        {
            lock (_list) _list.RemoveRange(index, count);
        }

        public void Clear()
        {
            lock (_list) _list.Clear();
        }

        /// <summary>
        /// Returns the first match, or default(T) when there is none, so null for reference types.
        /// </summary>
        public T Find(Predicate<T> match)
        {
            lock (_list) return _list.Find(match);
        }

        public bool Contains(T item)
        {
            lock (_list) return _list.Contains(item);
        }

        public int IndexOf(T item)
        {
            lock (_list) return _list.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_list) _list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Because of the copy, an Add or Remove from another thread during a foreach neither
            // throws nor shows up in that loop.
            lock (_list) return new List<T>(_list).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
