/*
 * Keeps the 100 newest email alerts in a lazily created singleton; each alert is an alarm or a
 * plain message, stamped with the time it was added. Adding entries and visiting them both lock
 * the static syncRoot, the same lock used to create the instance.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    /// <summary>
    /// Log of email alert history.
    /// </summary>
    class EmailAlertLog
    {
        #region InternalData

        /// <summary>
        /// Wraps exactly one of an alarm or a message, with the other left null, and records when
        /// it was created.
        /// </summary>
        public class Alert
        {
            DateTime _added;
            EmailAlertAlarmQueue.Alarm _alarm_alert;
            EmailAlertQueue.Message _message;

            public Alert(EmailAlertAlarmQueue.Alarm alarm_alert)
            {
                // DateTime.Now is local time, and this is the timestamp the history window shows.
                _added = DateTime.Now;
                _alarm_alert = alarm_alert;
                _message = null;
            }

            public Alert(EmailAlertQueue.Message message)
            {
                _added = DateTime.Now;
                _alarm_alert = null;
                _message = message;
            }

            public EmailAlertAlarmQueue.Alarm Alarm
            {
                get { return _alarm_alert; }
            }

            public EmailAlertQueue.Message Message
            {
                get { return _message; }
            }

            public DateTime AddedDateTime
            {
                get { return _added; }
            }
        }

        /// <summary>
        /// Need to be protected by syncRoot.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Lazy loaded singleton instance
        /// </summary>
        private static volatile EmailAlertLog instance = null;

        #endregion


        List<Alert> _alerts;

        private EmailAlertLog()
        {
            _alerts = new List<Alert>();
        }

        /// <summary>
        /// Check to see if initialized.
        /// </summary>
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        /// <summary>
        /// Get the singleton instance.  Creating the object
        /// if it does not already exist.
        /// </summary>
        public static EmailAlertLog Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new EmailAlertLog();
                        }
                    }
                }
                return instance;
            }
        }

        public static void add(EmailAlertAlarmQueue.Alarm alarm)
        {
            EmailAlertLog alerts = Instance;
            lock (syncRoot)
            {
                alerts._alerts.Add(new Alert(alarm));
                // Trims from the front, oldest first, so the 101st add drops the first entry and
                // the newest 100 remain.
                while (alerts._alerts.Count > 100)
                    alerts._alerts.RemoveAt(0);
            }
        }

        public static void add(EmailAlertQueue.Message message)
        {
            EmailAlertLog alerts = Instance;
            lock (syncRoot)
            {
                // Uses the same cap as the alarm overload, so alarms and messages share one
                // 100-entry history.
                alerts._alerts.Add(new Alert(message));
                while (alerts._alerts.Count > 100)
                    alerts._alerts.RemoveAt(0);
            }
        }

        /// <summary>
        /// Callback that apply_operator calls for each alert in log order, oldest first.
        /// </summary>
        public abstract class Operator
        {
            public abstract void apply(Alert alert);
        }

        /// <summary>
        /// Runs op over every alert while holding syncRoot, so adds from other threads wait. The
        /// lock is reentrant, so an operator that calls add on the same thread would change the
        /// list during the foreach and raise InvalidOperationException.
        /// </summary>
        public static void apply_operator(Operator op)
        {
            EmailAlertLog alerts = Instance;
            lock (syncRoot)
            {
                foreach (Alert alert in alerts._alerts)
                {
                    op.apply(alert);
                }
            }
        }
    }
}
