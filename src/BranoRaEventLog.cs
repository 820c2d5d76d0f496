/*
 * Keeps a bounded in-memory log: each written entry is split on '\n' into lines, and once NumLines
 * lines are held the oldest is dropped before each new one is added. EntryDeleted and EntryWritten
 * fire for each line inside the lock exposed by SynchronizingObject, so readers can take that lock
 * to get a consistent view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRa
{
    /// <summary>
    /// returns a line break-separated list
    /// containing all events from log log_file
    /// </summary>
    public class BranoRaEventLog
    {
        private int _num_lines;
        private List<string> _log;
        public int NumLines { get { return _num_lines; } set { _num_lines = value; } }
        public List<string> Entries { get { return _log; } set { _log = value; } }
        public delegate void EntryWrittenDelegate(object sender);
        public event EntryWrittenDelegate EntryWritten;
        public delegate void EntryDeletedDelegate(object sender);
        public event EntryDeletedDelegate EntryDeleted;
        private object _sync;
        public BranoRaEventLog(int num_lines)
        {
            NumLines = num_lines;
            Entries = new List<string>();
            EntryWritten = null;
            EntryDeleted = null;

            // Allocate sync object
            _sync = new object();
        }

        public object SynchronizingObject { get { return _sync; } }

        public void WriteEntry(string entry)
        {
            // Add contents as individual entries
            lock (_sync)
            {
                // An entry "a\nb" adds two lines, and any '\r' before a '\n' stays at the end of
                // its line.
                foreach (string e in entry.Split('\n'))
                {
                    // Remove line
                    if (Entries.Count + 1 > NumLines)
                    {
                        // With NumLines 3 and three lines held, 3 + 1 > 3 drops the oldest line
                        // first.
                        Entries.RemoveAt(0);
                        if (EntryDeleted != null)
                            EntryDeleted(this);
                    }

                    // Add line
                    Entries.Add(e);
                    if (EntryWritten != null)
                        EntryWritten(this);
                }
            }
        }
    }

}
