/*
 * Wraps a List<T> so that every member reading or writing it, apart from the constructors, does so
 * while locking one private object, making each single call atomic across threads. Enumeration
 * walks a copy taken under the lock rather than the live list. Besides the List<T> and IList
 * surface it adds TryDequeue, which removes and returns the first item in one locked step, and
 * Update, which merges another list into this one through caller-supplied match and update
 * callbacks. SyncRoot hands out the same lock object, so callers can hold it around several calls
 * that must act as one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime;

namespace FrameworkClasses.Containers
{
    /// <summary>
    /// List implementation where all accesses are locked.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Count = {Count}")]
    public class ThreadSafeList<T> : IList<T>, IList
    {
        /// <summary>
        /// Not readonly because Update swaps in a new list; outside the constructors it is touched
        /// only while holding _padLock, which lets that swap appear to other threads as one step.
        /// </summary>
        private List<T> _internalList;
        /// <summary>
        /// The one lock guarding _internalList; Monitor locks are reentrant, so a thread already
        /// holding it through SyncRoot can still call any member.
        /// </summary>
        private readonly object _padLock = new object();

        /// <summary>
        /// Returns an array copy made under the lock, the same as ToArray; the caller can iterate
        /// it while other threads keep changing the list.
        /// </summary>
        public T[] ToThreadSafeEnumerable()
        {
            lock (this._padLock)
            {
                return _internalList.ToArray();
            }
        }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public ThreadSafeList()
        {
            this._internalList = new List<T>();
        }

        /// <summary>
        /// The items are copied into a new list, so later changes to collection do not show here; a
        /// null collection throws ArgumentNullException from List&lt;T&gt;.
        /// </summary>
        public ThreadSafeList(IEnumerable<T> collection)
        {
            this._internalList = new List<T>(collection);
        }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public ThreadSafeList(int capacity)
        {
            this._internalList = new List<T>(capacity);
        }

        public int Capacity
        {
            get
            {
                lock (this._padLock)
                {
                    return this._internalList.Capacity;
                }
            }
            set
            {
                lock (this._padLock)
                {
                    // List<T> throws ArgumentOutOfRangeException when value is below Count.
                    this._internalList.Capacity = value;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (this._padLock)
                {
                    // The value can be stale once the lock is released; a Count check followed by
                    // an index or removal is only consistent when both run inside lock(SyncRoot).
                    return _internalList.Count;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (this._padLock)
                {
                    return _internalList[index];
                }
            }
            set
            {
                lock (this._padLock)
                {
                    _internalList[index] = value;
                }
            }
        }

        public void Add(T item)
        {
            lock (this._padLock)
            {
                this._internalList.Add(item);
            }
        }

        public void AddRange(IEnumerable<T> collection)
        {
            lock (this._padLock)
            {
                // The whole collection is enumerated while the lock is held, so a lazily evaluated
                // sequence runs its code under this list's lock.
                this._internalList.AddRange(collection);
            }
        }

        public ReadOnlyCollection<T> AsReadOnly()
        {
            lock (this._padLock)
            {
                return this._internalList.AsReadOnly();
            }
        }

        public int BinarySearch(T item)
        {
            lock (this._padLock)
            {
                // The list must already be sorted in the order the comparer uses; a miss returns
                // the bitwise complement of the insertion index, e.g. ~2 = -3 when the item
                // belongs before index 2.
                return this._internalList.BinarySearch(item);
            }
        }

        public int BinarySearch(T item, IComparer<T> comparer)
        {
            lock (this._padLock)
            {
                return this._internalList.BinarySearch(item, comparer);
            }
        }

        public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
        {
            lock (this._padLock)
            {
                return this._internalList.BinarySearch(index, count, item, comparer);
            }
        }

        public void Clear()
        {
            lock (this._padLock)
            {
                this._internalList.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (this._padLock)
            {
                return this._internalList.Contains(item);
            }
        }

        public List<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
        {
            lock (this._padLock)
            {
                // ConvertAll, like FindAll and GetRange, returns a new List detached from this
                // one, so the result needs no lock to use.
                return this._internalList.ConvertAll(converter);
            }
        }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public void CopyTo(T[] array)
        {
            lock (_padLock)
            {
                _internalList.CopyTo(array);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (this._padLock)
            {
                this._internalList.CopyTo(array, arrayIndex);
            }
        }

        public void CopyTo(int index, T[] array, int arrayIndex, int count)
        {
            lock (this._padLock)
            {
                this._internalList.CopyTo(index, array, arrayIndex, count);
            }
        }

        /// <summary>
        /// Predicates passed here and to the Find, RemoveAll and TrueForAll methods run while the
        /// lock is held, so other threads' calls on this list wait until the whole pass finishes.
        /// </summary>
        public bool Exists(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.Exists(match);
            }
        }

        public T Find(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.Find(match);
            }
        }

        public List<T> FindAll(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindAll(match);
            }
        }

        public int FindIndex(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindIndex(match);
            }
        }

        public int FindIndex(int startIndex, Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindIndex(startIndex, match);
            }
        }

        public int FindIndex(int startIndex, int count, Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindIndex(startIndex, count, match);
            }
        }

        public T FindLast(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindLast(match);
            }
        }

        public int FindLastIndex(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindLastIndex(match);
            }
        }

        public int FindLastIndex(int startIndex, Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindLastIndex(startIndex, match);
            }
        }

        public int FindLastIndex(int startIndex, int count, Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.FindLastIndex(startIndex, count, match);
            }
        }

        public void ForEach(Action<T> action)
        {
            lock (this._padLock)
            {
                // The action runs once per item under the lock, so a slow action holds up every
                // other thread using this list for the full pass.
                this._internalList.ForEach(action);
            }
        }

        /// <summary>
        /// Enumerates a copy made under the lock, so other threads may change the list meanwhile.
        /// </summary>
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public List<T>.Enumerator GetEnumerator()
        {
            // Copying costs time and memory proportional to Count on every foreach; foreach picks
            // this struct enumerator when the variable is typed ThreadSafeList<T>.
            lock (_padLock)
            {
                return new List<T>(_internalList).GetEnumerator();
            }
        }

        public List<T> GetRange(int index, int count)
        {
            lock (this._padLock)
            {
                return this._internalList.GetRange(index, count);
            }
        }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public int IndexOf(T item)
        {
            lock (this._padLock)
            {
                return this._internalList.IndexOf(item);
            }
        }

        public int IndexOf(T item, int index)
        {
            lock (this._padLock)
            {
                return this._internalList.IndexOf(item, index);
            }
        }

        public int IndexOf(T item, int index, int count)
        {
            lock (this._padLock)
            {
                return this._internalList.IndexOf(item, index, count);
            }
        }

        public void Insert(int index, T item)
        {
            lock (this._padLock)
            {
                this._internalList.Insert(index, item);
            }
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            lock (this._padLock)
            {
                this._internalList.InsertRange(index, collection);
            }
        }

        public int LastIndexOf(T item)
        {
            lock (this._padLock)
            {
                return this._internalList.LastIndexOf(item);
            }
        }

        public int LastIndexOf(T item, int index)
        {
            lock (this._padLock)
            {
                return this._internalList.LastIndexOf(item, index);
            }
        }

        public int LastIndexOf(T item, int index, int count)
        {
            lock (this._padLock)
            {
                return this._internalList.LastIndexOf(item, index, count);
            }
        }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public bool Remove(T item)
        {
            lock (_padLock)
            {
                // Removes only the first item equal under EqualityComparer<T>.Default and reports
                // whether one was found.
                return _internalList.Remove(item);
            }
        }

        public int RemoveAll(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.RemoveAll(match);
            }
        }

        public void RemoveAt(int index)
        {
            lock (this._padLock)
            {
                this._internalList.RemoveAt(index);
            }
        }

        public void RemoveRange(int index, int count)
        {
            lock (this._padLock)
            {
                this._internalList.RemoveRange(index, count);
            }
        }

        public void Reverse()
        {
            lock (this._padLock)
            {
                this._internalList.Reverse();
            }
        }

        public void Reverse(int index, int count)
        {
            lock (this._padLock)
            {
                this._internalList.Reverse(index, count);
            }
        }

        public void Sort()
        {
            lock (this._padLock)
            {
                // Without a comparer this uses Comparer<T>.Default, which throws
                // InvalidOperationException when T does not implement IComparable.
                this._internalList.Sort();
            }
        }

        public void Sort(Comparison<T> comparison)
        {
            lock (this._padLock)
            {
                this._internalList.Sort(comparison);
            }
        }

        public void Sort(IComparer<T> comparer)
        {
            lock (this._padLock)
            {
                this._internalList.Sort(comparer);
            }
        }

        public void Sort(int index, int count, IComparer<T> comparer)
        {
            lock (this._padLock)
            {
                this._internalList.Sort(index, count, comparer);
            }
        }

        public T[] ToArray()
        {
            lock (this._padLock)
            {
                return this._internalList.ToArray();
            }
        }

        public void TrimExcess()
        {
            lock (this._padLock)
            {
                this._internalList.TrimExcess();
            }
        }

        public bool TrueForAll(Predicate<T> match)
        {
            lock (this._padLock)
            {
                return this._internalList.TrueForAll(match);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Serves callers holding this list as IEnumerable&lt;T&gt;, such as LINQ; like the public
        /// GetEnumerator it walks a copy, so a query sees the items as of the call.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            lock (this._padLock)
            {
                return new List<T>(this._internalList).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (this._padLock)
            {
                return new List<T>(this._internalList).GetEnumerator();
            }
        }

        public void CopyTo(Array array, int index)
        {
            lock (this._padLock)
            {
                ((ICollection)this._internalList).CopyTo(array, index);
            }
        }

        public bool IsSynchronized
        {
            get
            {
                // Reports true because every member takes the lock; several calls still need
                // lock(SyncRoot) around them to act as one.
                return true;
            }
        }

        public object SyncRoot
        {
            get
            {
                // Locking this object from outside blocks every member of this list, since they
                // all take the same lock.
                return this._padLock;
            }
        }

        public int Add(object value)
        {
            lock (this._padLock)
            {
                // List<T> accepts only values assignable to T, null only when T allows it, and
                // throws ArgumentException otherwise; the returned index is the new item's
                // position, Count - 1.
                return ((IList)this._internalList).Add(value);
            }
        }

        public bool Contains(object value)
        {
            lock (this._padLock)
            {
                // A value of another type is not compared; it yields false here and -1 from
                // IndexOf(object).
                return ((IList)this._internalList).Contains(value);
            }
        }

        public int IndexOf(object value)
        {
            lock (this._padLock)
            {
                return ((IList)this._internalList).IndexOf(value);
            }
        }

        public void Insert(int index, object value)
        {
            lock (this._padLock)
            {
                ((IList)this._internalList).Insert(index, value);
            }
        }

        public bool IsFixedSize
        {
            get
            {
                lock (this._padLock)
                {
                    return ((IList)this._internalList).IsFixedSize;
                }
            }
        }

        /// <summary>
        /// Unlike Remove(T), this returns nothing, so the caller cannot tell whether an item was
        /// removed.
        /// </summary>
        public void Remove(object value)
        {
            lock (this._padLock)
            {
                ((IList)this._internalList).Remove(value);
            }
        }

        object IList.this[int index]
        {
            get
            {
                lock (this._padLock)
                {
                    return ((IList)this._internalList)[index];
                }
            }
            set
            {
                lock (this._padLock)
                {
                    ((IList)this._internalList)[index] = value;
                }
            }
        }

        public bool TryDequeue(out T item)
        {
            // out must be assigned on every path, so an empty list leaves the caller with
            // default(T), e.g. null for a class.
            item = default(T);
            lock (this._padLock)
            {
                // Checking Count and removing inside one lock keeps two threads from taking the
                // same item or finding the list emptied between check and removal.
                if (this._internalList.Count == 0)
                {
                    return false;
                }
                item = this._internalList[0];
                // Removing index 0 shifts every remaining item down one place, so each dequeue
                // costs time proportional to Count; for {a, b, c} it returns a and leaves {b, c}.
                this._internalList.RemoveAt(0);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the list from newItems: each new item is paired with the first existing item
        /// that matchCallback accepts; a matched existing item is updated from it through
        /// updateCallback and kept, an unmatched new item is taken as is. Without
        /// keepExistingItems, existing items no new item matches are dropped and order follows
        /// newItems. E.g. existing {A1, B1}, new {B2, C2}, matching by letter: B1 gets B2's values
        /// and the result is {B1, C2}, or {A1, B1, C2} with keepExistingItems.
        /// </summary>
        public virtual void Update(ThreadSafeList<T> newItems, UpdateCallbackMatch matchCallback, UpdateCallbackUpdate updateCallback, bool keepExistingItems = false)
        {
            if (newItems == null)
            {
                // A null newItems leaves the list as it was; an empty one clears it unless
                // keepExistingItems is set.
                return;
            }

            // Only this list's lock is held here; newItems is read through its own locked Count
            // and its enumerator copy, so changes to it during the loop do not disturb the merge.
            lock (this._padLock)
            {
                // With keepExistingItems, all current items stay at the front (matched ones updated
                // in place), and unmatched new items are appended after them.
                var updatedNewItems = keepExistingItems ? new List<T>(this._internalList) : new List<T>(newItems.Count);
                foreach (var item in newItems)
                {
                    var matched = false;
                    // The search covers only the original items, never updatedNewItems, so an
                    // unmatched new item appended earlier cannot be matched by a later new item.
                    foreach (var existingItem in this._internalList)
                    {
                        // matchCallback gets the new item first and the existing one second; the
                        // inner loop stops at the first existing item it accepts.
                        if (matchCallback(item, existingItem))
                        {
                            // updateCallback changes existingItem itself, so the change reaches
                            // the stored element only when T is a reference type. If two new items
                            // match one existing item, it is updated twice with the later values
                            // winning, and without keepExistingItems it appears twice.
                            updateCallback(existingItem, item);
                            // The existing instance is kept, so references held elsewhere see the
                            // new values; with keepExistingItems it is there already.
                            if (!keepExistingItems)
                                updatedNewItems.Add(existingItem);
                            matched = true;
                            break;
                        }
                    }
                    if (!matched)
                    {
                        updatedNewItems.Add(item);
                    }
                }

                // Every other member reads _internalList only under this lock, so no call can see
                // the old list emptied or the new one half-built.
                this._internalList.Clear();
                this._internalList = updatedNewItems;
            }
        }

        /// <summary>
        /// UpdateCallbackMatch gets (new item, existing item); UpdateCallbackUpdate gets (existing
        /// item to change, new item supplying the values).
        /// </summary>
        public delegate bool UpdateCallbackMatch(T item1, T item2);
        public delegate void UpdateCallbackUpdate(T itemToUpdate, T newValues);
    }
}
