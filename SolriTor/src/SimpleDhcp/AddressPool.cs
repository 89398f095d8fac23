/*
 * Keeps a fixed table of 255 address slots, each with a state, an owner key and a time stamp set
 * on offer or allocation. Slots 0 to 4 start as ALLOCATED, so they are never handed out. GetFree
 * returns the lowest FREE slot, and IsExpired compares a slot's age with
 * DhcpConfigure.DEFAULT_RECYCLE_INTERVAL.
 */
using System;

namespace SolriTor.SimpleDhcp
{
    class DhcpParms
    {
        public IPState state;
        public DateTime start;
        public string chaddr;

        public DhcpParms()
        {
            state = IPState.FREE;
            chaddr = null;
            start = DateTime.MinValue;
        }

        public DhcpParms(DhcpParms other)
        {
            state = other.state;
            chaddr = string.Copy(other.chaddr);
            start = other.start;
        }
    }

    class AddressPool
    {
        public const int INVALID_INDEX = -1;
        private DhcpParms[] _pool = new DhcpParms[255];

        public AddressPool()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = new DhcpParms();
                if (i < 5)
                {
                    _pool[i].state = IPState.ALLOCATED; //0-4 not use
                }
            }
        }

        public bool IsExpired(int idx, DateTime now)
        {
            // The interval is taken as milliseconds: 3,660,000 ms, i.e. 61 minutes after the
            // slot's start. A released slot has start DateTime.MinValue, so it always counts as
            // expired.
            if ((now - _pool[idx].start).TotalMilliseconds >= DhcpConfigure.DEFAULT_RECYCLE_INTERVAL)
                return true;
            else
                return false;
        }

        public int GetFree()
        {
            for (int i = 1; i < _pool.Length; i++)
            {
                if (_pool[i].state == IPState.FREE)
                {
                    return i;
                }
            }
            return INVALID_INDEX;
        }

        public void Allocate(int idx, string key)
        {
            _pool[idx].state = IPState.ALLOCATED;
            _pool[idx].chaddr = key;
            _pool[idx].start = DateTime.Now;
        }

        public void Offer(int idx, string key)
        {
            _pool[idx].state = IPState.OFFERING;
            _pool[idx].chaddr = key;
            _pool[idx].start = DateTime.Now;
        }

        public void Release(int idx)
        {
            _pool[idx].state = IPState.FREE;
            _pool[idx].chaddr = null;
            _pool[idx].start = DateTime.MinValue;
        }

        /// <summary>
        /// Returns a new DhcpParms built from the slot, so changing the result leaves the pool
        /// untouched.
        /// </summary>
        public DhcpParms this[int idx]
        {
            get { return new DhcpParms(_pool[idx]); }
        }

        public string HardWare(int idx)
        {
            return _pool[idx].chaddr;
        }


        public bool IsFree(int idx)
        {
            return _pool[idx].state == IPState.FREE;
        }
        public bool IsOffering(int idx, string key)
        {
            return (_pool[idx].state == IPState.OFFERING) && (_pool[idx].chaddr == key);
        }

        public bool IsAllocated(int idx, string key)
        {
            return (_pool[idx].state == IPState.ALLOCATED) && (_pool[idx].chaddr == key);
        }

        public bool IsAllocated(int idx)
        {
            return (_pool[idx].state == IPState.ALLOCATED);
        }
        /// <summary>
        /// Rejects indices below 2 and from 255 up, which also covers the INVALID_INDEX (-1) that
        /// GetFree returns.
        /// </summary>
        public static bool IsInvalid(int idx)
        {
            return (idx < 2) || (idx >= 0xff);
        }
    }
}
