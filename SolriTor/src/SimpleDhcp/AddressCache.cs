/*
 * Tracks which client key holds which address slot. A dictionary maps each key to one index, while
 * AddressPool keeps each index's state, owner and time stamp, and the changing methods update both
 * so they stay in step. Offer and Allocate move a key to a new index and free its old one, and
 * Release frees it. When the pool has no usable slot, GetFree falls back to Recycle.
 */
using System;
using System.Collections.Generic;

namespace SolriTor.SimpleDhcp
{
    internal class AddressCache
    {
        private Dictionary<string, int> _cache = new Dictionary<string, int>();
        private AddressPool _pool = new AddressPool();

        public void Offer(string key, int idx)
        {
            // An earlier, different index for this key is freed, since no entry points at it
            // afterwards.
            int old;
            if (_cache.TryGetValue(key, out old) && old != idx)
            {
                _pool.Release(old);
            }
            _cache[key] = idx;
            _pool.Offer(idx, key);
        }

        public void Allocate(string key, int idx)
        {          
            int old;
            if (_cache.TryGetValue(key, out old) && old != idx)
            {
                _pool.Release(old);
            }
            _cache[key] = idx;
            _pool.Allocate(idx, key);
        }

        public void Release(string key)
        {
            int idx = 0;
            if (true == _cache.TryGetValue(key, out idx))
            {
                _cache.Remove(key);
                _pool.Release(idx);
            }
        }
        
        public bool Exist(string key, out int idx)
        {
            return _cache.TryGetValue(key, out idx);
        }

        /// <summary>
        /// If the pool has no usable slot, this runs one recycle pass and asks again. The second
        /// answer can still be INVALID_INDEX when nothing was free or expired.
        /// </summary>
        public int GetFree()
        {
            int i = _pool.GetFree();
            if (AddressPool.IsInvalid(i) == true )
            {
                Recycle(System.DateTime.Now);
                return _pool.GetFree();
            }

            return i;
        }

        /// <summary>
        /// True when idx is free, or is already offered or allocated to this same key, so a client
        /// may keep its own slot. For example, index 7 offered to key A passes for A and fails for
        /// B.
        /// </summary>
        public bool IsFree(int idx, string key)
        {
            if (_pool.IsFree(idx) == true) return true;

            if (_pool.IsOffering(idx, key) == true) return true;

            if (_pool.IsAllocated(idx, key) == true) return true;

            return false;
        }

        /// <summary>
        /// Releases keys whose slot is free or expired. Keys are collected first and released after
        /// the loop, because Release removes entries from _cache, and a dictionary must not change
        /// while its keys are enumerated.
        /// </summary>
        public void Recycle(DateTime now)
        {
            Logger.Instance.Info("recycling now...");
            List<string> list = new List<string>();
            foreach (string key in _cache.Keys)
            {
                int idx = _cache[key];
                Logger.Instance.Info(idx + " current state: " + _pool[idx].state + "[" + _pool[idx].start + "]");
                if (_pool.IsFree(idx) == true)
                {
                    list.Add(key);
                    Logger.Instance.Info(idx + " is free");
                }
                else if (_pool.IsExpired(idx, now))
                {
                    list.Add(key);
                    Logger.Instance.Info(idx + " is expired");
                }
            }

            Logger.Instance.Info(list.Count + " ip recycled.");
            foreach (string key in list)
            {
                Release(key);
            }
        }
       
    }
}
