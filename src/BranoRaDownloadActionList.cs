using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRa
{
    /// <summary>
    /// Sequentially executes actions.  Calls back
    /// to parent as actions complete
    /// </summary>
    public class BranoRaDownloadActionList
    {
        /// <summary>
        /// Shared registry of the download actions that are queued or running, with Started and
        /// Complete events for each one.
        /// </summary>
        public delegate void CompleteDelegate(BranoRaDownloadAction action);
        public delegate void StartedDelegate(BranoRaDownloadAction action);
        public event StartedDelegate Started;
        public event CompleteDelegate Complete;
        private List<BranoRaDownloadAction> _action_list;

        /// <summary>
        /// List is a singleton so that all download actions can share
        /// the use of a single thread without blocking the UI or
        /// blocking each other.
        /// </summary>
        static volatile BranoRaDownloadActionList instance;
        private static object syncRoot = new Object();
        private BranoRaDownloadActionList()
        {
            // Initialize state
            Started = null;
            // Listeners are called on the thread that adds or removes the action.
            Complete = null;
            _action_list = new List<BranoRaDownloadAction>();

            // Registered when the singleton is first created, so application shutdown aborts every
            // download still listed.
            BranoRaExit.AddCallback(new BranoRaExit.ShutdownCallbackDelegate(Shutdown));
        }
        public static BranoRaDownloadActionList Instance
        {
            get
            {
                // Double-checked lock: the volatile field and the second check make sure only one
                // instance is ever built.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BranoRaDownloadActionList();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// A list of the actions in the order
        /// that they'll be executed.
        /// </summary>
        private List<BranoRaDownloadAction> ActionList
        {
            get { return _action_list; }
        }

        /// <summary>
        /// Enqueues action for execution
        /// </summary>
        /// <param name="action">Action to execute</param>
        public void AddAction(BranoRaDownloadAction action)
        {
            // Enque
            lock (ActionList)
            {
                ActionList.Add(action);
                if (Started != null)
                    Started(action);
            }
        }

        /// <summary>
        /// Removes the action from the list
        /// </summary>
        /// <param name="action">Action to remove (may not be present)</param>
        public void RemoveAction(BranoRaDownloadAction action)
        {
            // Remove from action list
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                    if (ActionList[i] == action)
                    {
                        ActionList.RemoveAt(i);
                        // Steps back after RemoveAt so every copy of the action is removed, not
                        // only the first.
                        i--;
                    }
            }
            // Complete is raised even when the action was not in the list.
            if (Complete != null)
                Complete(action);
        }

        /// <summary>
        /// Returns true when a matching download is in progress
        /// </summary>
        /// <param name="device_data_id">Device data to search for</param>
        /// <param name="cd">Chart to search for</param>
        public bool DownloadInProgress(int device_data_id, ChartData cd)
        {
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                {
                    if (ActionList[i].DeviceDataID == device_data_id && ActionList[i].ChartData == cd)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a matching download has been told to abort
        /// </summary>
        /// <param name="device_data_id">Device data to search for</param>
        /// <param name="cd">Chart to search for</param>
        public bool DownloadAborted(int device_data_id, ChartData cd)
        {
            lock (ActionList)
            {
                // Look for in progress downoad
                for (int i = 0; i < ActionList.Count; i++)
                    if (ActionList[i].DeviceDataID == device_data_id && ActionList[i].ChartData == cd && ActionList[i].Aborted)
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Aborts matching downloads
        /// </summary>
        /// <param name="device_data_id">Device data to search for</param>
        /// <param name="cd">Chart to search for</param>
        public void AbortDownloads(int device_data_id, ChartData cd, bool return_immediate)
        {
            BranoRaDownloadAction[] actions;
            lock (ActionList)
                actions = ActionList.ToArray();

            // Look for in progress download. Aborted outside the list lock, because a waiting
            // abort waits for the action, which removes itself from this list as it completes.
            for (int i = 0; i < actions.Length; i++)
                if (actions[i].DeviceDataID == device_data_id && actions[i].ChartData == cd)
                    actions[i].AbortActions(return_immediate);
        }

        /// <summary>
        /// Shuts down all currently running downloads so plot_window can exit
        /// </summary>
        public void Shutdown()
        {
            int last_count, new_count, repeat_count;

            // Abort all downloads in immediate mode
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                {
                    {
                        // The first pass aborts without waiting, so every connection is told to
                        // stop before any wait begins.
                        ActionList[i].AbortActions(true);
                    }
                }
            }

            // Go through and abort all non-complete actions with wait
            last_count = -1;
            new_count = 0;
            repeat_count = 0;
            while (true)
            {
                // Get new count
                BranoRaDownloadAction action = null;
                lock (ActionList)
                {
                    // If the count does not change between passes, the next pass picks the next
                    // action, so one action that will not leave the list does not stall the loop
                    // on itself; past the last one it starts again at the first.
                    new_count = ActionList.Count;

                    // If failed...
                    if (last_count >= 0 && new_count == last_count)
                        repeat_count++;

                    // Else, reset...
                    else
                        repeat_count = 0;

                    // Set count for next cycle
                    last_count = new_count;

                    // If done, exit
                    if (new_count <= 0)
                        break;
                    else
                        action = ActionList[repeat_count % new_count];
                }
                // Called outside the list lock because the action removes itself from this list as
                // it completes.
                action.AbortActions();
            }
        }
    }
}
