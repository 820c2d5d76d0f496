using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace BranoRa
{
    /// <summary>
    /// A cache that stores key/value pairs, similar to the Dictionary class.
    /// Additionally, the pairs are timed, and each value must have a lifetime, i.e.,
    /// a "timeout."  If the amount of time specified in Timeout has passed since a value was
    /// added, then it will be removed when accessed.  Note that the timeout
    /// for each value is the same (it's taken from the Cache's global "Timeout" property).
    /// </summary>
    public class Cache<keytype,valuetype>
    {
        /// <summary>
        /// One timeout covers every entry and is read at access time, so changing Timeout also
        /// changes when entries already stored expire.
        /// </summary>
        double _timeout;
        Dictionary<keytype, Entry<valuetype>> _dictionary;
        object _sync;

        /// <summary>
        /// Initialize a cache with the given timeout, in seconds, where entries that
        /// were added longer than timeout seconds ago are removed.
        /// </summary>
        /// <param name="timeout"></param>
        public Cache (double timeout)
        {
            Timeout = timeout;
            _dictionary = new Dictionary<keytype, Entry<valuetype>>();
            _sync = new Object();
        }

        /// <summary>
        /// Holds a value and a stopwatch started when the entry is created; Age is the time since
        /// then.
        /// </summary>
        private class Entry<entryvaluetype>
        {
            private entryvaluetype value;
            private Stopwatch stopwatch;

            public Entry(entryvaluetype value)
            {
                Value = value;
                stopwatch = new Stopwatch();
                stopwatch.Reset();
                stopwatch.Start();
            }

            public entryvaluetype Value
            {
                get { return value; }
                set { this.value = value; }
            }

            public TimeSpan Age
            {
                get { return stopwatch.Elapsed; }
            }

            public void Reset()
            {
                stopwatch.Stop();
                stopwatch.Reset();
                stopwatch.Start();
            }
        }

        /// <summary>
        /// The amount of time, in seconds, for which an entry may be present 
        /// in the cache.  After that time goes by, the entry will be removed on the next
        /// access, and will return false when checked.
        /// </summary>
        public double Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        /// <summary>
        /// Add an entry to the cache, replacing any entry with the same key.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Add(keytype key, valuetype value)
        {
            // One lock guards the dictionary in every member, so the cache can be used from
            // several threads.
            lock (_sync)
            {
                // Replacing builds a new Entry, so re-adding a key restarts its age at zero.
                if (_dictionary.ContainsKey(key))
                    _dictionary.Remove(key);
                _dictionary.Add(key, new Entry<valuetype>(value));
            }
        }

        /// <summary>
        /// Check if the cache contains the given key.  As a side effect, if the key is present,
        /// but is older than the timeout, it will be removed from the cache,
        /// and false will be returned.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool ContainsKey(keytype key)
        {
            lock (_sync)
            {
                // Expiry is lazy: an expired entry is removed only when its own key is checked
                // here or in TryGetValue. Keys never looked up again stay in the dictionary until
                // Clear.
                if (_dictionary.ContainsKey(key))
                {
                    Entry<valuetype> entry = _dictionary[key];
                    // The comparison is strict. With Timeout 30, an entry aged exactly 30 s is
                    // still returned and one aged 30.5 s is removed. A negative Timeout expires
                    // every entry.
                    if (entry.Age.TotalSeconds > Timeout)
                        _dictionary.Remove(key);
                    else
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// If the cache contains the given key, retrieve the corresponding value.  As a side effect,
        /// if the key is present but is older than the timeout, it will be removed,
        /// and false will be returned.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetValue(keytype key,out valuetype value)
        {
            lock (_sync)
            {
                if (_dictionary.TryGetValue(key, out Entry<valuetype> entry))
                {
                    if (entry.Age.TotalSeconds > Timeout)
                        _dictionary.Remove(key);
                    else
                    {
                        value = entry.Value;
                        return true;
                    }
                }
                // A missing or expired key yields default(valuetype). Callers must test the return
                // value, since null or 0 can also be stored as real values.
                value = default(valuetype);
                return false;
            }
        }

        /// <summary>
        /// Remove all entries from the cache.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _dictionary.Clear();
            }
        }
    }
}
