using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Evritra.Voice.Utilities.Collections
{
    /// <summary>
    /// Generic Implementation of Least Recently Used cache    
    /// </summary>
    /// <typeparam name="K"></typeparam>
    /// <typeparam name="V"></typeparam>
    [Serializable()]
    public class LRUCache<K, V>
	{
		/// <summary>
		/// Capacity is not checked; with zero or less, every new key first evicts the oldest entry,
		/// so the cache holds at most one item.
		/// </summary>
		public LRUCache(int capacity)
		{
			Capacity = capacity;
			CacheMap = new Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>>();
			LRUList = new LinkedList<LRUCacheItem<K, V>>();
		}
		public int Capacity { get; }
		/// <summary>
		/// Returns the value stored against the requested key
		/// If the Key is not found in the cache return System CLR default
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>

		[MethodImpl(MethodImplOptions.Synchronized)]
		public V Get(K key)
		{
			// A hit moves the node to the tail, so the head is always the least recently used
			// entry and the first to be evicted.
			if (CacheMap.TryGetValue(key, out var node))
			{
				var value = node.Value.Value;
				LRUList.Remove(node);
				LRUList.AddLast(node);
				return value;
			}
			// A miss returns default(V), which a caller cannot tell apart from a stored default
			// value; TryGetValue tells them apart.
			return default;
		}

		/// <summary>
		/// Attempts to get cache entry for requested key
		/// </summary>
		/// <param name="key">Unique key identifier</param>
		/// <param name="value">If found -True, value of the cache entry</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool TryGetValue(K key, out V value)
		{
			if (CacheMap.TryGetValue(key, out var node))
			{
				value = node.Value.Value;
				LRUList.Remove(node);
				LRUList.AddLast(node);
				return true;
			}
			value = default;
			return false;
		}
		/// <summary>
		/// Inserts a new cache entry with the given key and value. If the key already exists, the old value will be updated.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="val"></param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Add(K key, V val)
		{
			/// check if key already exists, if so, update value
			if (TryGetValue(key, out var _))
			{
				// The existing node is dropped and a fresh one appended, so an update also makes
				// the key the most recently used. No eviction happens here because the count does
				// not grow.
				LRUList.Remove(CacheMap[key]);
				CacheMap.Remove(key);
			}
			else if (CacheMap.Count >= Capacity)
			{
				// With capacity 3 and keys A, B, C added in order, adding D evicts A unless A was
				// read since.
				RemoveFirst();
			}
			LinkedListNode<LRUCacheItem<K, V>> node = new LinkedListNode<LRUCacheItem<K, V>>(new LRUCacheItem<K, V>(key, val));
			LRUList.AddLast(node);
			CacheMap.Add(key, node);
		}

		/// <summary>
		/// Index Access to the Cache
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public V this[K key]
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				if (key == null)
				{
					throw new ArgumentNullException();
				}

				LinkedListNode<LRUCacheItem<K, V>> node;

				if (CacheMap.TryGetValue(key, out node))
				{
					V value = node.Value.Value;
					LRUList.Remove(node);
					LRUList.AddLast(node);
					return value;
				}
				throw new KeyNotFoundException();
			}
			set
			{
				if (key == null)
				{
					throw new ArgumentNullException();
				}
				Add(key, value);
			}
		}

		/// <summary>
		/// Assumes the list is non-empty; on an empty cache LRUList.First is null and this throws.
		/// </summary>
		protected void RemoveFirst()
		{
			/// Remove from LRUPriority
			LinkedListNode<LRUCacheItem<K, V>> node = LRUList.First;
			LRUList.RemoveFirst();
			/// Remove from cache
			CacheMap.Remove(node.Value.Key);
		}
		protected Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>> CacheMap { get; set; }
		protected LinkedList<LRUCacheItem<K, V>> LRUList { get; set; }
	}

	/// <summary>
	/// Cacheitem 
	/// </summary>
	/// <typeparam name="K"></typeparam>
	/// <typeparam name="V"></typeparam>
	public class LRUCacheItem<K, V>
	{
		public LRUCacheItem(K k, V v)
		{
			Key = k;
			Value = v;
		}
		public K Key { get; set; }
		public V Value { get; set; }
	}
}
