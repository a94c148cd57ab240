/*
 * Keeps up to a fixed number of key/value pairs and evicts the least recently used entry when a
 * new key arrives at capacity. A dictionary maps each key to its node in a linked list ordered
 * from most recent (head) to least recent (tail), so lookups, moves and evictions need no search.
 * One reader-writer lock guards both structures, and every method that changes the order or the
 * contents takes the write lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calrator.Services
{
    public sealed class LRUCache<TKey, TValue>
    {
        private readonly int _capacity;
        /// <summary>
        /// Each node stored here must be the very node held in _lruList, or eviction and removal
        /// would unlink the wrong entry.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<CacheItem>> _cache;
        private readonly LinkedList<CacheItem> _lruList;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// The key is stored beside the value so that the tail node alone tells eviction which
        /// dictionary entry to drop.
        /// </summary>
        private struct CacheItem
        {
            public TKey Key;
            public TValue Value;
        }

        public int Count => _cache.Count;

        public LRUCache(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
            _cache = new Dictionary<TKey, LinkedListNode<CacheItem>>(capacity);
            _lruList = new LinkedList<CacheItem>();
        }

        /// <summary>
        /// A hit counts as a use, so the entry moves to the head.
        /// </summary>
        public bool TryGet(TKey key, out TValue value)
        {
            _lock.EnterReadLock();
            try
            {
                if (_cache.TryGetValue(key, out var node))
                {
                    value = node.Value.Value;

                    // Upgrade to write lock to reorder LRU list
                    _lock.ExitReadLock();
                    // ReaderWriterLockSlim by default does not let a thread take the write lock
                    // while it holds the read lock, so the read lock is released first. The value
                    // was already copied out, so it is returned even if the entry changes in the
                    // gap.
                    _lock.EnterWriteLock();
                    try
                    {
                        // Another thread may have removed or replaced the node meanwhile.
                        if (node.List == _lruList)
                        {
                            _lruList.Remove(node);
                            _lruList.AddFirst(node);
                        }
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }

                    return true;
                }

                value = default;
                return false;
            }
            finally
            {
                // On a hit the read lock was already released, so only the miss path exits it
                // here.
                if (_lock.IsReadLockHeld)
                    _lock.ExitReadLock();
            }
        }

        public void Set(TKey key, TValue value)
        {
            _lock.EnterWriteLock();
            try
            {
                if (_cache.TryGetValue(key, out var existing))
                {
                    // CacheItem is a struct, so item is a copy. The updated copy goes into a new
                    // node that replaces the old one in both the list and the dictionary, which
                    // also puts the key at the head.
                    var item = existing.Value;
                    item.Value = value;
                    var newNode = new LinkedListNode<CacheItem>(item);
                    _lruList.Remove(existing);
                    _lruList.AddFirst(newNode);
                    _cache[key] = newNode;
                    return;
                }

                // For example, with capacity 2, Set(A), Set(B), then TryGet(A) moves A to the
                // head, so Set(C) evicts B from the tail.
                if (_cache.Count >= _capacity)
                {
                    var last = _lruList.Last;
                    _cache.Remove(last.Value.Key);
                    _lruList.RemoveLast();
                }

                var cacheItem = new CacheItem { Key = key, Value = value };
                var node = _lruList.AddFirst(cacheItem);
                _cache[key] = node;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool Remove(TKey key)
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_cache.TryGetValue(key, out var node))
                    return false;
                // The stored node reference lets the list unlink it without scanning.
                _lruList.Remove(node);
                _cache.Remove(key);
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                _cache.Clear();
                _lruList.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
