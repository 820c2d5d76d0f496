/*
 * Keeps a single device status window running on its own UI thread and lists device events
 * (alarms, tests, low battery, lost communication) that StatusFusion objects report, one Label per
 * event in a scrolling panel. Calls from any thread go through the public Add/Remove/Update
 * methods, which marshal onto the form thread. There they keep all_events (every item, in
 * CompareTo order) and events (the items the combo box filter shows, in the same order) in step,
 * along with per-type counts shown in the filter names. Items start unreviewed and can be marked
 * reviewed or new again. StatusAllCheck derives an overall OK/LOW_BATTERY/ALARM state from
 * unreviewed items and raises StatusUpdate when it changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using BranoRa;

namespace BranoRa
{
	/// <summary>
	/// The constructor is private, so the form is reached only through Instance, which also starts
	/// the thread that runs its message loop.
	/// </summary>
	public class DeviceStatusWindow : Form
	{
		//
		// Singleton support
		///////////////////////////////////////////////////////////////////////
		#region Singleton
		private static volatile DeviceStatusWindow instance;
		/// <summary>
		/// Guards creation and teardown of instance and _form_thread, and is also the monitor the
		/// creating thread waits on until the form thread has started.
		/// </summary>
		private static object syncRoot = new Object();
		/// <summary>
		/// Only highlight_color has an initializer; normal_color is set in the constructor from the
		/// panel's background. A label counts as selected exactly when its BackColor equals
		/// highlight_color.
		/// </summary>
		private static Color normal_color, highlight_color = Color.LightBlue;
		/// <summary>
		/// Thread started by CreateDeviceStatusForm; it runs Application.Run for the form and is
		/// cleared again by Shutdown.
		/// </summary>
		private static Thread _form_thread = null;
		/// <summary>
		/// Body of the form thread. It can only take syncRoot once the creating thread has entered
		/// Monitor.Wait and released the lock.
		/// </summary>
		private static void DeviceStatusThread()
		{
			lock (syncRoot)
			{
				// instance is already non-null at this point, so this call returns without
				// starting a second thread.
				CreateDeviceStatusForm();
				// Wakes the creating thread blocked in Monitor.Wait. It must run while syncRoot is
				// held, and the waiter resumes only after this block releases the lock.
				Monitor.Pulse(syncRoot);
			}

			// Blocks this thread in the form's message loop until the form closes.
			Application.Run(Instance);
		}
		/// <summary>
		/// Double-checked creation. The outer test avoids the lock once the form exists, and
		/// volatile on instance makes that unlocked read see the published object. The form object
		/// is built on the calling thread, not on the form thread.
		/// </summary>
		private static void CreateDeviceStatusForm()
		{
			if (instance == null)
			{
				lock (syncRoot)
				{
					if (instance == null)
					{
						instance = new DeviceStatusWindow();

						_form_thread = new Thread(new ThreadStart(DeviceStatusThread));
						_form_thread.Name = "Device Status Window Thread";
						_form_thread.Start();

						// Wait releases syncRoot so DeviceStatusThread can enter. Because that
						// thread cannot take the lock before this point, its Pulse cannot be
						// missed. The caller continues only after the form thread is running.
						Monitor.Wait(syncRoot);        // Give the form time to be created
					}
				}
			}
		}
		/// <summary>
		/// Every read goes through CreateDeviceStatusForm, so the first access from any thread
		/// builds the form and its thread. After Shutdown has nulled instance, the next read builds
		/// a new one.
		/// </summary>
		public static DeviceStatusWindow Instance
		{
			get
			{
				CreateDeviceStatusForm();
				return instance;
			}
			private set { instance = value; }
		}
		#endregion
		///////////////////////////////////////////////////////////////////////


		#region Status
		public enum StatusAllEnum
		{
			/// <summary>
			/// Overall state set by StatusAllCheck. ALARM outranks LOW_BATTERY, which outranks OK.
			/// </summary>
			OK,
			LOW_BATTERY,
			ALARM
		}
		/// <summary>
		/// Raised only from the StatusAll setter, and only when the value actually changes.
		/// </summary>
		public event StatusUpdateDelegate StatusUpdate;
		public delegate void StatusUpdateDelegate(DeviceStatusWindow window, StatusAllEnum new_status);
		/// <summary>
		/// Assigning the current value is a no-op, so subscribers see one notification per real
		/// change.
		/// </summary>
		public StatusAllEnum StatusAll
		{
			get { return _status_all; }
			private set
			{
				if (value != _status_all)
				{
					_status_all = value;
					// StatusAll is only assigned from StatusAllCheck, which runs after calls have
					// been marshalled to the form thread, so handlers run on that thread.
					if (StatusUpdate != null) StatusUpdate(this, _status_all);
				}
			}
		}

		/// <summary>
		/// Raised by AddEvent for every added event, after it is inserted into all_events and
		/// whether or not the current filter shows it.
		/// </summary>
		public event StatusItemAddedDelegate StatusItemAdded;
		public delegate void StatusItemAddedDelegate(DeviceStatusWindow window, StatusFusion.CommonEvent item);

		/// <summary>
		/// Raised by RemoveEvent once, for the first item in all_events whose event matches.
		/// </summary>
		public event StatusItemDeletedDelegate StatusItemDeleted;
		public delegate void StatusItemDeletedDelegate(DeviceStatusWindow window, StatusFusion.CommonEvent item);
		#endregion

		
		//
		// Data
		///////////////////////////////////////////////////////////////////////
		#region Data
		private StatusAllEnum _status_all;
		/// <summary>
		/// Set only by Close. While false, FormClosing cancels any close and just hides the window.
		/// </summary>
		private bool _closing;
		private DeviceDetailStatusWindow detail;
		/// <summary>
		/// Both lists hold the same StatusItem objects. events is an ordered subset of all_events,
		/// and its labels are the ones placed in eventPanel.
		/// </summary>
		private List<StatusItem> events, all_events;
		/// <summary>
		/// One entry per EventType, seeded to zero in the constructor, counting the items in
		/// all_events by type. Add, remove and the review-marking methods keep it current, and
		/// UpdateFilters reads it for the combo box text.
		/// </summary>
		private Dictionary<StatusItem.EventType, int> type_counts;
		/// <summary>
		/// Starts at -1 so the first SelectedIndexChanged always triggers a redraw.
		/// </summary>
		private int last_selected_filter;
		#endregion

		// Status item
		#region class StatusItem
		class StatusItem
		{
			/// <summary>
			/// Pairs one event with the StatusFusion that reported it and the Label that shows it.
			/// </summary>
			public StatusFusion.CommonEvent Event;
			public StatusFusion Status;
			public Label Label;
			public enum EventType
			{
				/// <summary>
				/// Each NEW_ value is the unreviewed form of the matching value below; markReviewed
				/// and markNew move an item between the two and adjust type_counts.
				/// </summary>
				NEW_ALARM,
				NEW_TEST,
				NEW_BATTERY_LOW,
				NEW_COMMUNICATION_LOST,
				ALARM,
				TEST,
				BATTERY_LOW,
				COMMUNICATION_LOST
			}
			private EventType type;
			/// <summary>
			/// The setter restyles the label at once, so Label must exist before Type is first
			/// assigned.
			/// </summary>
			public EventType Type
			{
				get { return type; }
				set { type = value; SetFont(); }
			}
			/// <summary>
			/// Colour follows the kind of event (red alarm, orange battery low, blue communication
			/// lost, green test). Bold marks NEW_ types and regular marks reviewed ones. Each call
			/// allocates a new Font.
			/// </summary>
			private void SetFont()
			{
				switch (Type)
				{
					case EventType.ALARM:
						Label.ForeColor = Color.Red;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.BATTERY_LOW:
						Label.ForeColor = Color.Orange;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.COMMUNICATION_LOST:
						Label.ForeColor = Color.Blue;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.NEW_ALARM:
						Label.ForeColor = Color.Red;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.NEW_BATTERY_LOW:
						Label.ForeColor = Color.Orange;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.NEW_COMMUNICATION_LOST:
						Label.ForeColor = Color.Blue;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.NEW_TEST:
						Label.ForeColor = Color.Green;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;

					case EventType.TEST:
						Label.ForeColor = Color.Green;
						Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
						break;
				}
			}
			/// <summary>
			/// Status and Event are set first because ToString reads them. Type is assigned last
			/// because its setter calls SetFont on Label, replacing the bold font set here.
			/// normal_color must already be captured by the window constructor.
			/// </summary>
			public StatusItem(StatusFusion status, StatusFusion.CommonEvent e, EventType type)
			{
				Status = status;
				Event = e;

				string text = this.ToString();
				Label = new Label();
				Label.Name = "Label for " + text;
				Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
				Label.AutoSize = true;
				Label.Text = text;
				Label.BackColor = normal_color;

				Type = type;
			}
			/// <summary>
			/// Refreshes the text and reapplies the style. Labels are AutoSize, so a longer text
			/// can resize the label and fire Label_SizeChanged, which restacks the labels below it.
			/// </summary>
			public void UpdateString()
			{
				string text = this.ToString();
				Label.Text = text;
				SetFont();
			}
			/// <summary>
			/// Builds the device name, a ": " separator only when the name is non-empty, the event
			/// string, and a trailing newline. For example, a device named Dev1 with event string
			/// Alarm gives "Dev1: Alarm\n"; with no name it gives "Alarm\n".
			/// </summary>
			public override string ToString()
			{
				string ret = DeviceDatabase.Instance.DeviceName(Status.DeviceDataID);
				if (ret != "") ret += ": ";
				return ret + Event.EventString() + "\n";
			}
		}
		#endregion

		#region Delegates
		/// <summary>
		/// Delegate types used to re-post calls onto the form thread with Invoke or BeginInvoke;
		/// each matches the signature of the method it wraps.
		/// </summary>
		private delegate void ClearAllDelegate();
		private delegate void CloseDelegate();
		private delegate void EventAddDelegate(StatusFusion status_fusion, StatusFusion.CommonEvent e, StatusItem.EventType type);
		private delegate void EventUpdateDelegate(StatusFusion status_fusion, StatusFusion.CommonEvent e);
		/// <summary>
		/// The member order matches FilterName and the combo box item order. FilterToIndex and
		/// IndexToFilter map them explicitly, so a reorder must change all four together, and
		/// RedrawEvents too.
		/// </summary>
		public enum Filter
		{
			ALL_NEW,
			NEW_ALARMS, NEW_LOW_BATTERIES, NEW_LOST_COMMUNICATIONS,
			ALL,
			ALARMS, LOW_BATTERIES, LOST_COMMUNICATIONS
		};
		/// <summary>
		/// Base filter names. UpdateFilters appends the item count in parentheses to each one.
		/// </summary>
		static string[] FilterName = {
				"All New",
				"New Alarms", "New Low Batteries", "New Lost Communications",
				"All",
				"Alarms", "Low Batteries", "Lost Communications" };
		private delegate void SetFilterDelegate(Filter filter);
		private delegate void SetVisibleDelegate(bool value);
		#endregion

		//
		// Form stuff
		///////////////////////////////////////////////////////////////////////
		#region Form
		IContainer components = null;
		
		/// <summary>
		/// Runs on whichever thread first reads Instance. It registers Shutdown with BranoRaExit so
		/// application exit really closes the form.
		/// </summary>
		private DeviceStatusWindow()
		{
			BranoRaExit.AddCallback(new BranoRaExit.ShutdownCallbackDelegate(Shutdown));

			InitializeComponent();

			// Read after InitializeComponent so it picks up the panel colour; every StatusItem
			// created later uses it as its unselected background.
			normal_color = eventPanel.BackColor;

			//
			// Data
			/////////////////////////////////////////////////
			#region Data
			_status_all = StatusAllEnum.OK;
			StatusUpdate = null;
			StatusItemAdded = null;
			StatusItemDeleted = null;
			_closing = false;
			detail = null;
			events = new List<StatusItem>();
			all_events = new List<StatusItem>();
			type_counts = new Dictionary<StatusItem.EventType, int>();
			last_selected_filter = -1;
			// Seeding every EventType means the type_counts[type]++ and -- calls elsewhere never
			// hit a missing key.
			foreach (StatusItem.EventType i in Enum.GetValues(typeof(StatusItem.EventType)))
				type_counts.Add(i, 0);

			// Replaces the designer's items with FilterName so the text matches the indexes used
			// by FilterToIndex.
			filterComboBox.Items.Clear();
			for(int i = 0; i < FilterName.Length; i++)
				filterComboBox.Items.Add(FilterName[i]);
			// Selecting ALL (index 4) fires SelectedIndexChanged, which records 4 in
			// last_selected_filter and redraws the still empty list.
			filterComboBox.SelectedIndex = FilterToIndex(Filter.ALL);

			this.FormClosing += new FormClosingEventHandler(DeviceStatusWindow_FormClosing);
			// Goes through the new Visible property, so SetVisible also takes the window out of
			// the taskbar.
			Visible = false;
			// Writes the initial counts, such as "All (0)", into the filter names.
			UpdateFilters();
			#endregion
		}
		/// <summary>
		/// Unless Close has set _closing, a close request (title bar button, Alt+F4, closeButton
		/// via CancelButton) is cancelled and the window is only hidden, so the singleton and its
		/// thread survive.
		/// </summary>
		private void DeviceStatusWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (!_closing)
			{
				e.Cancel = true;
				Visible = false;
			}
		}
		/// <summary>
		/// Calls from another thread are queued with BeginInvoke and return at once without
		/// waiting. Showing also puts the window in the taskbar, restores it if minimized, and
		/// raises and activates it.
		/// </summary>
		private void SetVisible(bool value)
		{
			if (this.InvokeRequired)
			{
				SetVisibleDelegate d = new SetVisibleDelegate(SetVisible);
				this.BeginInvoke(d, new object[] { value });
			}
			else
			{
				base.Visible = value;

				if(value)
				{
					ShowInTaskbar = true;
					Opacity = 100;
					if (this.WindowState == FormWindowState.Minimized) this.WindowState = FormWindowState.Normal;
					BringToFront();
					Activate(); // Brings the Window to the top of the stack, and sets it to the active Window
				}
				else
				{
					ShowInTaskbar = false;
					Opacity = 0;
				}
			}
		}
		/// <summary>
		/// Hides Form.Visible with new, so only access through a DeviceStatusWindow reference goes
		/// through SetVisible; access through a Form reference reaches the base property directly.
		/// </summary>
		public new bool Visible
		{
			get { return base.Visible; }
			set { SetVisible(value); }
		}
		/// <summary>
		/// Sets _closing before base.Close so FormClosing lets the close through. From another
		/// thread the call is queued with BeginInvoke and returns before the form has closed.
		/// </summary>
		public void Close()
		{
			if (this.InvokeRequired)
			{
				CloseDelegate d = new CloseDelegate(Close);
				this.BeginInvoke(d);
			}
			else
			{
				_closing = true;
				base.Close();
			}
		}
		#endregion

		// Filters
		#region Filters
		private int FilterToIndex(Filter filter)
		{
			// An undefined Filter value maps to -1; assigned to SelectedIndex, that clears the
			// selection.
			switch (filter)
			{
				case Filter.ALL_NEW:
					return 0;
				case Filter.NEW_ALARMS:
					return 1;
				case Filter.NEW_LOW_BATTERIES:
					return 2;
				case Filter.NEW_LOST_COMMUNICATIONS:
					return 3;
				case Filter.ALL:
					return 4;
				case Filter.ALARMS:
					return 5;
				case Filter.LOW_BATTERIES:
					return 6;
				case Filter.LOST_COMMUNICATIONS:
					return 7;
				default:
					return -1;
			}
		}
		/// <summary>
		/// Any index outside 0-7, including -1 when nothing is selected, falls back to ALL.
		/// </summary>
		private Filter IndexToFilter(int index)
		{
			switch (index)
			{
				case 0:
					return Filter.ALL_NEW;
				case 1:
					return Filter.NEW_ALARMS;
				case 2:
					return Filter.NEW_LOW_BATTERIES;
				case 3:
					return Filter.NEW_LOST_COMMUNICATIONS;
				case 4:
					return Filter.ALL;
				case 5:
					return Filter.ALARMS;
				case 6:
					return Filter.LOW_BATTERIES;
				case 7:
					return Filter.LOST_COMMUNICATIONS;
				default:
					return Filter.ALL;
			}
		}
		/// <summary>
		/// Setting SelectedIndex fires SelectedIndexChanged, which redraws the list when the index
		/// differs from the last one.
		/// </summary>
		public void SetFilter(Filter filter)
		{
			if (filterComboBox.InvokeRequired)
			{
				SetFilterDelegate d = new SetFilterDelegate(SetFilter);
				filterComboBox.BeginInvoke(d, new object[] { filter });
			}
			else
				filterComboBox.SelectedIndex = FilterToIndex(filter);
		}
		/// <summary>
		/// Decides whether an item of this type belongs in events under the current selection, and
		/// must agree with the type lists in RedrawEvents. A NEW_ type shows under its new-only
		/// filter, its combined filter, ALL_NEW and ALL; a reviewed type only under its combined
		/// filter and ALL; tests only under ALL_NEW and ALL. For example, NEW_BATTERY_LOW under
		/// LOW_BATTERIES gives true, and BATTERY_LOW under NEW_LOW_BATTERIES gives false.
		/// </summary>
		private bool TypeIsActive(StatusItem.EventType type)
		{
			Filter f = IndexToFilter(filterComboBox.SelectedIndex);
			switch (type)
			{
				case StatusItem.EventType.ALARM:
					if (f == Filter.ALARMS || f == Filter.ALL)
						return true;
					return false;

				case StatusItem.EventType.BATTERY_LOW:
					if (f == Filter.LOW_BATTERIES || f == Filter.ALL)
						return true;
					return false;

				case StatusItem.EventType.COMMUNICATION_LOST:
					if (f == Filter.LOST_COMMUNICATIONS || f == Filter.ALL)
						return true;
					return false;

				case StatusItem.EventType.NEW_ALARM:
					if (f == Filter.NEW_ALARMS || f == Filter.ALARMS || f == Filter.ALL_NEW || f == Filter.ALL )
						return true;
					return false;

				case StatusItem.EventType.NEW_BATTERY_LOW:
					if (f == Filter.NEW_LOW_BATTERIES || f == Filter.LOW_BATTERIES || f == Filter.ALL_NEW || f == Filter.ALL)
						return true;
					return false;

				case StatusItem.EventType.NEW_COMMUNICATION_LOST:
					if (f == Filter.NEW_LOST_COMMUNICATIONS || f == Filter.LOST_COMMUNICATIONS || f == Filter.ALL_NEW || f == Filter.ALL)
						return true;
					return false;

				case StatusItem.EventType.NEW_TEST:
					if ( f == Filter.ALL || f == Filter.ALL_NEW)
						return true;
					return false;
				case StatusItem.EventType.TEST:
					if (f == Filter.ALL)
						return true;
					return false;
			}
			return false;
		}
		#endregion

		// Add/Remove events
		#region Add/Remove Events
		private void CopyToTextBox()
		{
			// Stacks every label in events from y = 0, each one below the previous by its Height,
			// refreshing its text and adding it to the panel. With heights 20 and 40, the labels
			// land at y 0 and 20. Meant to run right after ClearAll.
			eventPanel.SuspendLayout();
			int y = 0;
			for (int n = 0; n < events.Count; n++)
			{
				StatusItem item = events[n];
				item.Label.Text = item.ToString();
				item.Label.Location = new System.Drawing.Point(0, y);
				y = y + item.Label.Height;
				eventPanel.Controls.Add(item.Label);
			}
			eventPanel.ResumeLayout();
		}
		/// <summary>
		/// Restacks from index downward, but only if the label at index, or the one after it, is
		/// out of place. The expected top is the bottom of the previous label, or 0 for the first.
		/// For example, with labels at 0, 20 and 40 and height 20 each, if label 1 grows to 40 then
		/// LayoutLabels(2) expects 60, finds 40, and moves label 2 and everything after it. An
		/// index past the end returns at once.
		/// </summary>
		private void LayoutLabels(int index)
		{
			if (index >= events.Count) return;
			int y = 0;
			if (index > 0)
				y = events[index - 1].Label.Location.Y + events[index - 1].Label.Height;
			bool move = false;
			if (y != events[index].Label.Location.Y) move = true;
			if (index < events.Count - 1 && !(y+events[index].Label.Height == events[index + 1].Label.Location.Y)) move = true;
			if(move)
			{
				eventPanel.SuspendLayout();
				// Need to maniupulate the labels...
				for (; index < events.Count; index++)
				{
					events[index].Label.Location = new System.Drawing.Point(0, y);
					y += events[index].Label.Height;
				}
				eventPanel.ResumeLayout();
			}
		}
		/// <summary>
		/// Calls from another thread are sent with Invoke, which blocks the caller until the form
		/// thread has finished. The item is always inserted into all_events and counted, but goes
		/// into events and the panel only if the current filter shows its type.
		/// </summary>
		private void AddEvent(StatusFusion status_fusion, StatusFusion.CommonEvent e, StatusItem.EventType type)
		{
			// No one forgot that we are in a threaded application, right?
			if (this.InvokeRequired != eventPanel.InvokeRequired)
				throw new Exception("Invoke required mismatch");
			if(this.InvokeRequired)
			{
				EventAddDelegate d = new EventAddDelegate(AddEvent);
				this.Invoke(d, new object[] { status_fusion, e, type });
				return;
			}

			StatusItem new_item = new StatusItem(status_fusion, e, type);
			// Iterate over all_events to know where to insert the new event
			{
				// Scans from the end for the last item comparing less than e and inserts after it,
				// which puts the new item before any existing equal items. For keys [1,3,5] and a
				// new 3, the scan stops at index 0 and the insert goes at 1, giving [1,new 3,3,5].
				// An empty list inserts at 0.
				int index = all_events.Count - 1;
				for (; index >= 0; index--)
				{
					if (all_events[index].Event.CompareTo(e) < 0)
						break;
				}
				all_events.Insert(index+1, new_item);
				type_counts[type]++;
				// all_events[index + 1] is new_item, so subscribers receive e.
				if(StatusItemAdded != null) StatusItemAdded(this, all_events[index + 1].Event);
			}

			// Uses the same search on events; since events is an ordered subset of all_events, the
			// item lands at the matching relative position.
			if (TypeIsActive(type))
			{
				// Iterate over the active events
				int index = events.Count - 1;
				for (; index >= 0; index--)
				{
					if (events[index].Event.CompareTo(e) < 0)
						break;
				}
				index = index + 1;

				events.Insert(index, new_item);
				eventPanel.Controls.Add(events[index].Label);
				// Moves the new label and every label below it down to make room; its handlers are
				// hooked only after it is placed.
				LayoutLabels(index);
				AddLabelEventHandlers(new_item.Label);
			}
			// Filter counts and the overall state are refreshed even when the new item is filtered
			// out of view.
			UpdateFilters();
			StatusAllCheck();
		}
		/// <summary>
		/// Finds the item by == on its event and removes only the first match. If the event is not
		/// in all_events, nothing else changes. When the item is also in the visible list, its
		/// label is removed from the panel, its handlers unhooked, its StatusFusion told through
		/// RemoveEvent, and the labels below it moved up.
		/// </summary>
		private void RemoveEvent(StatusFusion status_fusion, StatusFusion.CommonEvent e)
		{
			// No one forgot that we are in a threaded application, right?
			if (this.InvokeRequired)
			{
				EventUpdateDelegate d = new EventUpdateDelegate(RemoveEvent);
				this.Invoke(d, new object[] { status_fusion, e });
				return;
			}
			StatusItem rem_item = null;
			for (int i = 0; i < all_events.Count; i++)
				if (all_events[i].Event == e)
				{
					rem_item = all_events[i];
					all_events.RemoveAt(i);
					type_counts[rem_item.Type]--;
					if (StatusItemDeleted != null) StatusItemDeleted(this, rem_item.Event);
					break;
				}
			if (rem_item == null) return; // Somehow the event list became out of sync
			if (TypeIsActive(rem_item.Type))
			{
				for (int i = 0; i < events.Count; i++)
					if (events[i].Event == e)
					{
						eventPanel.SuspendLayout();
						eventPanel.Controls.Remove(events[i].Label);
						eventPanel.ResumeLayout();
						RemoveLabelEventHandlers(events[i].Label);
						events[i].Status.RemoveEvent(events[i].Event);
						events.RemoveAt(i);
						// After RemoveAt(i), index i holds the former next item, whose top no
						// longer matches the bottom of the one above, so it and the rest move up.
						// If the removed item was last, LayoutLabels returns at once.
						LayoutLabels(i); // perform the layout on the shifted down one
						break;
					}
			}
			UpdateFilters();
			StatusAllCheck();
		}
		/// <summary>
		/// Only a visible item gets its text refreshed here; a hidden item gets fresh text when a
		/// redraw assigns it through CopyToTextBox.
		/// </summary>
		private void UpdateEvent(StatusFusion status_fusion, StatusFusion.CommonEvent e)
		{
			if (this.InvokeRequired)
			{
				EventUpdateDelegate d = new EventUpdateDelegate(UpdateEvent);
				this.Invoke(d, new object[] { status_fusion, e });
				return;
			}
			for (int i = 0; i < events.Count; i++)
			{
				if (events[i].Event == e)
				{
					events[i].UpdateString();
					break;
				}
			}
			StatusAllCheck();
		}
		/// <summary>
		/// Scans all_events regardless of the filter. Any NEW_ALARM gives ALARM at once; otherwise
		/// any NEW_BATTERY_LOW gives LOW_BATTERY; otherwise OK. Reviewed items, tests and lost
		/// communications never raise it. For example, one ALARM plus one NEW_BATTERY_LOW gives
		/// LOW_BATTERY.
		/// </summary>
		private void StatusAllCheck()
		{
			bool battery_low = false;
			foreach (StatusItem i in all_events)
			{
				if (i.Type == StatusItem.EventType.NEW_ALARM)
				{
					StatusAll = StatusAllEnum.ALARM;
					return;
				}
				else if (i.Type == StatusItem.EventType.NEW_BATTERY_LOW)
					battery_low = true;
			}
			if (battery_low)
				StatusAll = StatusAllEnum.LOW_BATTERY;
			else
				StatusAll = StatusAllEnum.OK;
		}
		/// <summary>
		/// Public entry points. Every Add starts the item in its NEW_ type. The Remove and Update
		/// variants all share RemoveEvent and UpdateEvent, which find the item by its event, so the
		/// kind in the method name does not affect them.
		/// </summary>
		public void AddAlarm(StatusFusion status_fusion, StatusFusion.CommonEvent alarm)
		{
			AddEvent(status_fusion, alarm, StatusItem.EventType.NEW_ALARM);
		}
		public void RemoveAlarm(StatusFusion status_fusion, StatusFusion.CommonEvent alarm)
		{
			RemoveEvent(status_fusion, alarm);
		}
		public void UpdateAlarm(StatusFusion status_fusion, StatusFusion.CommonEvent alarm)
		{
			UpdateEvent(status_fusion, alarm);
		}
		public void AddTest(StatusFusion status_fusion, StatusFusion.CommonEvent test)
		{
			AddEvent(status_fusion, test, StatusItem.EventType.NEW_TEST);
		}
		public void RemoveTest(StatusFusion status_fusion, StatusFusion.CommonEvent test)
		{
			RemoveEvent(status_fusion, test);
		}
		public void UpdateTest(StatusFusion status_fusion, StatusFusion.CommonEvent test)
		{
			UpdateEvent(status_fusion, test);
		}
		public void AddCommuncationLost(StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost)
		{
			AddEvent(status_fusion, communication_lost, StatusItem.EventType.NEW_COMMUNICATION_LOST);
		}
		public void RemoveCommuncationLost(StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost)
		{
			RemoveEvent(status_fusion, communication_lost);
		}
		public void UpdateCommunicationLost(StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost)
		{
			UpdateEvent(status_fusion, communication_lost);
		}
		public void AddBatteryLow(StatusFusion status_fusion, StatusFusion.CommonEvent battery_low)
		{
			AddEvent(status_fusion, battery_low, StatusItem.EventType.NEW_BATTERY_LOW);
		}
		public void RemoveBatteryLow(StatusFusion status_fusion, StatusFusion.CommonEvent battery_low)
		{
			RemoveEvent(status_fusion, battery_low);
		}
		public void UpdateBatteryLow(StatusFusion status_fusion, StatusFusion.CommonEvent battery_low)
		{
			UpdateEvent(status_fusion, battery_low);
		}
		/// <summary>
		/// Appends to events, in all_events order, every item whose type is in the array, hooks its
		/// handlers, then stacks the labels with CopyToTextBox. It expects events and the panel to
		/// have been emptied first, as RedrawEvents does with ClearAll.
		/// </summary>
		private void Add(StatusItem.EventType[] type)
		{
			for (int i = 0; i < all_events.Count; i++)
			{
				for (int j = 0; j < type.Length; j++)
				{
					if (all_events[i].Type == type[j])
					{
						events.Add(all_events[i]);
						AddLabelEventHandlers(all_events[i].Label);
						break;
					}
				}
			}
			CopyToTextBox();
		}
		/// <summary>
		/// The same four types that TypeIsActive allows under ALL_NEW.
		/// </summary>
		private void AddAllNew()
		{
			Add(new StatusItem.EventType[] {
				StatusItem.EventType.NEW_ALARM,
				StatusItem.EventType.NEW_BATTERY_LOW,
				StatusItem.EventType.NEW_COMMUNICATION_LOST,
				StatusItem.EventType.NEW_TEST
			});
		}
		/// <summary>
		/// All eight types, matching ALL.
		/// </summary>
		private void AddAll()
		{
			Add(new StatusItem.EventType[] {
				StatusItem.EventType.ALARM,
				StatusItem.EventType.BATTERY_LOW,
				StatusItem.EventType.COMMUNICATION_LOST,
				StatusItem.EventType.TEST,
				// New
				StatusItem.EventType.NEW_ALARM,
				StatusItem.EventType.NEW_BATTERY_LOW,
				StatusItem.EventType.NEW_COMMUNICATION_LOST,
				StatusItem.EventType.NEW_TEST
			});
		}
		#endregion
		
		#region HelperMethods
		/// <summary>
		/// Empties the panel and the visible list and unhooks the label handlers. all_events and
		/// type_counts are left as they are, so a following Add can rebuild from them.
		/// Controls.Clear also removes the designer's hidden eventLabel.
		/// </summary>
		private void ClearAll()
		{
			if (eventPanel.InvokeRequired)
			{
				ClearAllDelegate d = new ClearAllDelegate(ClearAll);
				eventPanel.Invoke(d);
				return;
			}
			eventPanel.Controls.Clear();
			for (int i = 0; i < events.Count; i++)
				RemoveLabelEventHandlers(events[i].Label);
			events.Clear();
			return;
		}
		#endregion

		// Event Handlers
		#region EventHandlers
		private void AddLabelEventHandlers(Label label)
		{
			// Hooked when a label enters events and unhooked when it leaves, so each visible label
			// carries one set of these handlers.
			label.SizeChanged += new EventHandler(Label_SizeChanged);
			label.MouseClick += new MouseEventHandler(label_MouseClick);
			label.MouseDoubleClick += new MouseEventHandler(label_MouseDoubleClick);
		}
		/// <summary>
		/// Removing with a fresh delegate works because delegates compare equal when target and
		/// method match.
		/// </summary>
		private void RemoveLabelEventHandlers(Label label)
		{
			try
			{
				label.SizeChanged -= new EventHandler(Label_SizeChanged);
				label.MouseClick -= new MouseEventHandler(label_MouseClick);
				label.MouseDoubleClick -= new MouseEventHandler(label_MouseDoubleClick);
			}
			catch { }
		}
		/// <summary>
		/// Fires when an AutoSize label changes size after a text or font change, and restacks the
		/// labels that follow the one that changed.
		/// </summary>
		private void Label_SizeChanged(object sender, EventArgs e)
		{
			eventPanel.SuspendLayout();
			for (int i = 0; i < events.Count; i++)
				if (events[i].Label == sender)
				{
					LayoutLabels(i + 1);
					break;
				}
			eventPanel.ResumeLayout();
		}
		/// <summary>
		/// Selection state lives only in the label's BackColor.
		/// </summary>
		private static bool IsHighlighted(Label label) { if (label.BackColor == highlight_color) return true; else return false; }
		private static void Unhighlight(Label label) { label.BackColor = normal_color; }
		private static void Highlight(Label label) { label.BackColor = highlight_color; }
		/// <summary>
		/// A plain left click highlights only this label, and Ctrl-click toggles it. Shift-click
		/// scans down to the clicked label, remembering the last highlighted label above it, then
		/// toggles every label after that one through the clicked one. For example, with rows 0-4
		/// and row 1 highlighted, shift-clicking row 4 toggles rows 2, 3 and 4. With nothing
		/// highlighted above, only the clicked label toggles. Any other button opens the context
		/// menu.
		/// </summary>
		private void label_MouseClick(object sender, MouseEventArgs e)
		{
			if (sender.GetType() != typeof(Label)) return;
			Label label = (Label)sender;
			if (e.Button == MouseButtons.Left)
			{
				if ((Control.ModifierKeys & Keys.Shift) != 0)
				{
					// Shift-Click
					int first = -1, cur = -1;
					for (int i = 0; i < events.Count && cur == -1; i++)
					{
						if (label == events[i].Label)
							cur = i;
						else if (IsHighlighted(events[i].Label))
							first = i;
					}
					if (cur != -1)
					{
						if (first != -1)
						{
							for (int i = first + 1; i <= cur; i++)
							{
								if (!IsHighlighted(events[i].Label))
									Highlight(events[i].Label);
								else
									Unhighlight(events[i].Label);
							}
						}
						else
						{
							if (!IsHighlighted(events[cur].Label))
								Highlight(events[cur].Label);
							else
								Unhighlight(events[cur].Label);
						}
					}
				}
				else if ((Control.ModifierKeys & Keys.Control) != 0)
				{
					// Ctrl-Click
					if (!IsHighlighted(label))
						Highlight(label);
					else
						Unhighlight(label);
				}
				else
				{
					// No Modifiers
					for (int i = 0; i < events.Count; i++)
						if (IsHighlighted(events[i].Label))
							Unhighlight(events[i].Label);
					Highlight(label);
				}
			}
			else
			{
				ShowContextMenu((Control)sender, e);
			}
		}
		/// <summary>
		/// Counts the highlighted items and how many of them are NEW_, and shows nothing when none
		/// are selected. "Mark as Reviewed" appears if any new item is selected, "Mark as not
		/// Reviewed" if any reviewed one is, "Show details" only for exactly one item, and "Delete"
		/// always. For example, two new items and one reviewed item give every entry except
		/// details.
		/// </summary>
		private void ShowContextMenu(Control sender, MouseEventArgs e)
		{
			int count = 0, new_count = 0;
			for (int i = 0; i < events.Count; i++)
			{
				if (IsHighlighted(events[i].Label))
				{
					count++;
					if (events[i].Type == StatusItem.EventType.NEW_ALARM ||
						events[i].Type == StatusItem.EventType.NEW_BATTERY_LOW ||
						events[i].Type == StatusItem.EventType.NEW_COMMUNICATION_LOST ||
						events[i].Type == StatusItem.EventType.NEW_TEST)
						new_count++;
				}
			}
			if (count == 0) return;
			// A fresh strip is built on every call, so the previous one, starting with the
			// designer's, is disposed first.
			if (contextMenuStrip != null) contextMenuStrip.Dispose();
			contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(components);
			contextMenuStrip.SuspendLayout();
			// Mark as Reviewed
			if (new_count > 0)
			{
				System.Windows.Forms.ToolStripMenuItem reviewedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
				reviewedToolStripMenuItem.Name = "reviewedToolStripMenuItem";
				reviewedToolStripMenuItem.AutoSize = true;
				reviewedToolStripMenuItem.Text = "Mark as Reviewed";
				reviewedToolStripMenuItem.Click += new System.EventHandler(this.reviewed_Click);
				contextMenuStrip.Items.Add(reviewedToolStripMenuItem);
			}
			// Mark as Not Reviewed
			if (count-new_count > 0)
			{
				System.Windows.Forms.ToolStripMenuItem unreviewedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
				unreviewedToolStripMenuItem.Name = "unreviewedToolStripMenuItem";
				unreviewedToolStripMenuItem.AutoSize = true;
				unreviewedToolStripMenuItem.Text = "Mark as not Reviewed";
				unreviewedToolStripMenuItem.Click += new System.EventHandler(this.unreviewed_Click);
				contextMenuStrip.Items.Add(unreviewedToolStripMenuItem);
			}
			// Show Details
			if (count == 1)
			{
				System.Windows.Forms.ToolStripMenuItem detailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
				detailsToolStripMenuItem.Name = "detailsToolStripMenuItem";
				detailsToolStripMenuItem.AutoSize = true;
				detailsToolStripMenuItem.Text = "Show details";
				detailsToolStripMenuItem.Click += new System.EventHandler(this.details_Click);
				contextMenuStrip.Items.Add(detailsToolStripMenuItem);
			}
			// Delete
			{
				System.Windows.Forms.ToolStripMenuItem detailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
				detailsToolStripMenuItem.Name = "detailsToolStripMenuItem";
				detailsToolStripMenuItem.AutoSize = true;
				detailsToolStripMenuItem.Text = "Delete";
				detailsToolStripMenuItem.Click += new System.EventHandler(this.delete_Click);
				contextMenuStrip.Items.Add(detailsToolStripMenuItem);
			}
			contextMenuStrip.ResumeLayout();
			// Opens at the click point relative to whichever control was clicked, a label or the
			// panel.
			contextMenuStrip.Show(sender, e.X, e.Y);
		}
		/// <summary>
		/// Opens a detail window for every highlighted item; the first click of a plain
		/// double-click has already made the clicked label the only highlighted one.
		/// </summary>
		private void label_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				for (int i = 0; i < events.Count; i++)
					if (IsHighlighted(events[i].Label))
						DeviceDetailStatusWindow.Create(events[i].Status.DeviceDataID, events[i].Status.Chart, events[i].Status.EventLog);
			}
		}
		/// <summary>
		/// A right click on empty panel space opens the menu for the current selection.
		/// </summary>
		private void eventPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				ShowContextMenu((Control)sender, e);
			}
		}
		/// <summary>
		/// Unhighlights each selected item and moves it from its NEW_ type to the reviewed type,
		/// adjusting the counts.
		/// </summary>
		private void reviewed_Click(object sender, EventArgs e)
		{
			eventPanel.SuspendLayout();
			for (int i = 0; i < events.Count; i++)
				if (IsHighlighted(events[i].Label))
				{
					Unhighlight(events[i].Label);
					markReviewed(events[i]);
					events[i].UpdateString();
				}
			eventPanel.ResumeLayout();
			contextMenuStrip.Close();
			// The counts changed, and an item may have left or joined the chosen filter.
			UpdateFilters();
			RedrawEvents();
			StatusAllCheck();
		}
		/// <summary>
		/// Counterpart of reviewed_Click that moves reviewed items back to their NEW_ types.
		/// </summary>
		private void unreviewed_Click(object sender, EventArgs e)
		{
			eventPanel.SuspendLayout();
			for (int i = 0; i < events.Count; i++)
				if (IsHighlighted(events[i].Label))
				{
					Unhighlight(events[i].Label);
					markNew(events[i]);
					events[i].UpdateString();
				}
			eventPanel.ResumeLayout();
			contextMenuStrip.Close();
			// The counts changed, and an item may have left or joined the chosen filter.
			UpdateFilters();
			RedrawEvents();
			StatusAllCheck();
		}
		/// <summary>
		/// Reached only when exactly one item is highlighted, since the menu adds this entry for
		/// that case alone.
		/// </summary>
		private void details_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < events.Count; i++)
				if (IsHighlighted(events[i].Label))
					DeviceDetailStatusWindow.Create(events[i].Status.DeviceDataID, events[i].Status.Chart, events[i].Status.EventLog);
		}
		/// <summary>
		/// Every item in events passes TypeIsActive, so RemoveEvent takes it out of events. The i--
		/// then revisits the same index, which now holds the next item.
		/// </summary>
		private void delete_Click(object sender, EventArgs e)
		{
			eventPanel.SuspendLayout();
			for (int i = 0; i < events.Count; i++)
				if (IsHighlighted(events[i].Label))
				{
					RemoveEvent(events[i].Status, events[i].Event);
					i--;
				}
			eventPanel.ResumeLayout();
			contextMenuStrip.Close();
		}
		#endregion

		// Controls
		#region Controls
		private void UpdateFilters()
		{
			// Pads the list to eight entries so every index exists, then rewrites each entry as
			// its FilterName plus a count summed the same way TypeIsActive groups types. For
			// example, 2 NEW_ALARM and 3 ALARM give "New Alarms (2)" and "Alarms (5)". ALL_NEW and
			// ALL also count tests.
			while(filterComboBox.Items.Count<8)
				filterComboBox.Items.Add("");
			//"All New", "New Alarms", "New Low Batteries", "New Lost Communications",
			int i;
			i = FilterToIndex(Filter.ALL_NEW);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ (type_counts[StatusItem.EventType.NEW_ALARM]
				+ type_counts[StatusItem.EventType.NEW_BATTERY_LOW]
				+ type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST]
				+ type_counts[StatusItem.EventType.NEW_TEST]).ToString()
				+ ")";
			i = FilterToIndex(Filter.NEW_ALARMS);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ type_counts[StatusItem.EventType.NEW_ALARM].ToString()
				+ ")";
			i = FilterToIndex(Filter.NEW_LOW_BATTERIES);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ type_counts[StatusItem.EventType.NEW_BATTERY_LOW].ToString()
				+ ")";
			i = FilterToIndex(Filter.NEW_LOST_COMMUNICATIONS);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST].ToString()
				+ ")";
			//"All", "Alarms", "Low Batteries", "Lost Communications" };
			i = FilterToIndex(Filter.ALL);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ (type_counts[StatusItem.EventType.NEW_ALARM]
				+ type_counts[StatusItem.EventType.NEW_BATTERY_LOW]
				+ type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST]
				+ type_counts[StatusItem.EventType.NEW_TEST]
				+ type_counts[StatusItem.EventType.ALARM]
				+ type_counts[StatusItem.EventType.BATTERY_LOW]
				+ type_counts[StatusItem.EventType.COMMUNICATION_LOST]
				+ type_counts[StatusItem.EventType.TEST])
				.ToString()
				+ ")";
			i = FilterToIndex(Filter.ALARMS);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ (type_counts[StatusItem.EventType.NEW_ALARM]
				+ type_counts[StatusItem.EventType.ALARM]).ToString()
				+ ")";
			i = FilterToIndex(Filter.LOW_BATTERIES);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ (type_counts[StatusItem.EventType.NEW_BATTERY_LOW]
				+ type_counts[StatusItem.EventType.BATTERY_LOW])
				.ToString()
				+ ")";
			i = FilterToIndex(Filter.LOST_COMMUNICATIONS);
			filterComboBox.Items[i] = FilterName[i] + " ("
				+ (type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST]
				+ type_counts[StatusItem.EventType.COMMUNICATION_LOST])
				.ToString()
				+ ")";
		}
		/// <summary>
		/// Only hides the window; the form and its thread stay alive.
		/// </summary>
		private void closeButton_Click(object sender, EventArgs e)
		{
			Visible = false;
		}

		private void childWindowClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			this.Enabled = true;
			Select();
		}
		#endregion

		// Redraw
		#region Redraw
		private void RedrawEvents()
		{
			// Redraw
			ClearAll();

			// Redraw New
			if (filterComboBox.SelectedIndex == 0)
			{
				// Indexes 0-3 are the new-only filters and 4-7 the combined ones, matching
				// FilterToIndex; at most one branch of the two chains adds items.
				AddAllNew();
			}
			else if (filterComboBox.SelectedIndex == 1)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_ALARM
				});
			}
			else if (filterComboBox.SelectedIndex == 2)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_BATTERY_LOW
				});
			}
			else if (filterComboBox.SelectedIndex == 3)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_COMMUNICATION_LOST
				});
			}

			// Redraw All
			if (filterComboBox.SelectedIndex == 4)
			{
				AddAll();
			}
			else if (filterComboBox.SelectedIndex == 5)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_ALARM,
					StatusItem.EventType.ALARM
				});
			}
			else if (filterComboBox.SelectedIndex == 6)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_BATTERY_LOW,
					StatusItem.EventType.BATTERY_LOW
				});
			}
			else if (filterComboBox.SelectedIndex == 7)
			{
				Add(new StatusItem.EventType[] {
					StatusItem.EventType.NEW_COMMUNICATION_LOST,
					StatusItem.EventType.COMMUNICATION_LOST
				});
			}
		}
		/// <summary>
		/// Redraws only when the selected index actually changes, using last_selected_filter to
		/// tell.
		/// </summary>
		private void filterComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (filterComboBox.SelectedIndex != last_selected_filter)
			{
				last_selected_filter = filterComboBox.SelectedIndex;
				RedrawEvents();
			}
		}
		/// <summary>
		/// Moves a NEW_ item to its reviewed type and shifts one from each count to the other; for
		/// example, NEW_ALARM 2 and ALARM 0 become 1 and 1. Already reviewed items are left
		/// unchanged, so repeated calls do nothing. The Type setter switches the label to a regular
		/// font.
		/// </summary>
		private void markReviewed(StatusItem status_item)
		{
			switch (status_item.Type)
			{
				case StatusItem.EventType.NEW_ALARM:
					type_counts[StatusItem.EventType.NEW_ALARM]--;
					type_counts[StatusItem.EventType.ALARM]++;
					status_item.Type = StatusItem.EventType.ALARM;
					break;
				case StatusItem.EventType.NEW_BATTERY_LOW:
					type_counts[StatusItem.EventType.NEW_BATTERY_LOW]--;
					type_counts[StatusItem.EventType.BATTERY_LOW]++;
					status_item.Type = StatusItem.EventType.BATTERY_LOW;
					break;
				case StatusItem.EventType.NEW_COMMUNICATION_LOST:
					type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST]--;
					type_counts[StatusItem.EventType.COMMUNICATION_LOST]++;
					status_item.Type = StatusItem.EventType.COMMUNICATION_LOST;
					break;
				case StatusItem.EventType.NEW_TEST:
					type_counts[StatusItem.EventType.NEW_TEST]--;
					type_counts[StatusItem.EventType.TEST]++;
					status_item.Type = StatusItem.EventType.TEST;
					break;
			}
		}
		/// <summary>
		/// Inverse of markReviewed. Only reviewed types change, and the label goes back to bold.
		/// </summary>
		private void markNew(StatusItem status_item)
		{
			switch (status_item.Type)
			{
				case StatusItem.EventType.ALARM:
					type_counts[StatusItem.EventType.ALARM]--;
					type_counts[StatusItem.EventType.NEW_ALARM]++;
					status_item.Type = StatusItem.EventType.NEW_ALARM;
					break;
				case StatusItem.EventType.BATTERY_LOW:
					type_counts[StatusItem.EventType.BATTERY_LOW]--;
					type_counts[StatusItem.EventType.NEW_BATTERY_LOW]++;
					status_item.Type = StatusItem.EventType.NEW_BATTERY_LOW;
					break;
				case StatusItem.EventType.COMMUNICATION_LOST:
					type_counts[StatusItem.EventType.COMMUNICATION_LOST]--;
					type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST]++;
					status_item.Type = StatusItem.EventType.NEW_COMMUNICATION_LOST;
					break;
				case StatusItem.EventType.TEST:
					type_counts[StatusItem.EventType.TEST]--;
					type_counts[StatusItem.EventType.NEW_TEST]++;
					status_item.Type = StatusItem.EventType.NEW_TEST;
					break;
			}
		}
		/// <summary>
		/// Clears the view first, marks every item in all_events, then rebuilds with the current
		/// filter; under ALL_NEW the panel ends up empty.
		/// </summary>
		private void markAllReviewed_Click(object sender, EventArgs e)
		{
			ClearAll();
			for (int i = 0; i < all_events.Count; i++)
				markReviewed(all_events[i]);
			RedrawEvents();
			UpdateFilters();
			StatusAllCheck();
		}
		#endregion

		#region Shutdown
		// Shutdown
		private void Shutdown()
		{
			// Registered with BranoRaExit by the constructor. It closes the form for real, then
			// drops the singleton and thread references under syncRoot so a later Instance read
			// would build a new form. From another thread, Close is only queued, so the references
			// can be cleared before the form has closed. Exceptions are written to the console.
			try
			{
				Close();
				lock (syncRoot)
				{
					instance = null;
					_form_thread = null;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
			}
		}
		#endregion

		#region Windows Form Designer generated code
		private System.Windows.Forms.Label clickDeviceLabel;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.ComboBox filterComboBox;
		private System.Windows.Forms.Label showLabel;
		/// <summary>
		/// Replaced by a new strip each time ShowContextMenu runs.
		/// </summary>
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem reviewedToolStripMenuItem;
		private System.Windows.Forms.Button markAllReviewedButton;
		/// <summary>
		/// Holds the event labels, positioned by hand from y = 0; AutoScroll lets the list scroll
		/// past the panel height.
		/// </summary>
		private System.Windows.Forms.Panel eventPanel;
		private System.Windows.Forms.Label eventLabel;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components also owns the context menu strips made in ShowContextMenu, since they are
			// created with it.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Designer layout. The constructor then overwrites the combo box items with FilterName and
		/// selects ALL.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.clickDeviceLabel = new System.Windows.Forms.Label();
			this.closeButton = new System.Windows.Forms.Button();
			this.filterComboBox = new System.Windows.Forms.ComboBox();
			this.showLabel = new System.Windows.Forms.Label();
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.reviewedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.markAllReviewedButton = new System.Windows.Forms.Button();
			this.eventPanel = new System.Windows.Forms.Panel();
			this.eventLabel = new System.Windows.Forms.Label();
			this.contextMenuStrip.SuspendLayout();
			this.eventPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// clickDeviceLabel
			// 
			this.clickDeviceLabel.AutoSize = true;
			this.clickDeviceLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.clickDeviceLabel.Location = new System.Drawing.Point(13, 13);
			this.clickDeviceLabel.Name = "clickDeviceLabel";
			this.clickDeviceLabel.Size = new System.Drawing.Size(498, 20);
			this.clickDeviceLabel.TabIndex = 1;
			this.clickDeviceLabel.Text = "Double-click for more device information.  Right-click for more options.";
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.closeButton.Location = new System.Drawing.Point(601, 405);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 26);
			this.closeButton.TabIndex = 2;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// filterComboBox
			// 
			this.filterComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.filterComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.filterComboBox.FormattingEnabled = true;
			this.filterComboBox.Items.AddRange(new object[] {
            "All New",
            "New Alarms",
            "New Low Batteries",
            "New Lost Communications",
            "All",
            "Alarms",
            "Low Batteries",
            "Lost Communcations"});
			this.filterComboBox.Location = new System.Drawing.Point(75, 406);
			this.filterComboBox.Name = "filterComboBox";
			this.filterComboBox.Size = new System.Drawing.Size(228, 28);
			this.filterComboBox.TabIndex = 3;
			this.filterComboBox.SelectedIndexChanged += new System.EventHandler(this.filterComboBox_SelectedIndexChanged);
			// 
			// showLabel
			// 
			this.showLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.showLabel.AutoSize = true;
			this.showLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.showLabel.Location = new System.Drawing.Point(16, 412);
			this.showLabel.Name = "showLabel";
			this.showLabel.Size = new System.Drawing.Size(53, 20);
			this.showLabel.TabIndex = 4;
			this.showLabel.Text = "Show:";
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.reviewedToolStripMenuItem});
			this.contextMenuStrip.Name = "contextMenuStrip1";
			this.contextMenuStrip.Size = new System.Drawing.Size(169, 26);
			// 
			// reviewedToolStripMenuItem
			// 
			this.reviewedToolStripMenuItem.Name = "reviewedToolStripMenuItem";
			this.reviewedToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
			this.reviewedToolStripMenuItem.Text = "Mark as Reviewed";
			// 
			// markAllReviewedButton
			// 
			this.markAllReviewedButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.markAllReviewedButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.markAllReviewedButton.Location = new System.Drawing.Point(355, 406);
			this.markAllReviewedButton.Name = "markAllReviewedButton";
			this.markAllReviewedButton.Size = new System.Drawing.Size(169, 27);
			this.markAllReviewedButton.TabIndex = 5;
			this.markAllReviewedButton.Text = "Mark All as Reviewed";
			this.markAllReviewedButton.UseVisualStyleBackColor = true;
			this.markAllReviewedButton.Click += new System.EventHandler(this.markAllReviewed_Click);
			// 
			// eventPanel
			// 
			this.eventPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.eventPanel.AutoScroll = true;
			this.eventPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.eventPanel.Controls.Add(this.eventLabel);
			this.eventPanel.Location = new System.Drawing.Point(13, 37);
			this.eventPanel.Name = "eventPanel";
			this.eventPanel.Size = new System.Drawing.Size(738, 362);
			this.eventPanel.TabIndex = 6;
			this.eventPanel.MouseClick += new System.Windows.Forms.MouseEventHandler(this.eventPanel_MouseClick);
			// 
			// eventLabel
			// 
			this.eventLabel.AutoSize = true;
			this.eventLabel.BackColor = System.Drawing.Color.Blue;
			this.eventLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.eventLabel.ForeColor = System.Drawing.Color.Red;
			this.eventLabel.Location = new System.Drawing.Point(0, 0);
			this.eventLabel.Name = "eventLabel";
			this.eventLabel.Size = new System.Drawing.Size(104, 20);
			this.eventLabel.TabIndex = 0;
			this.eventLabel.Text = "Event Label";
			this.eventLabel.Visible = false;
			// 
			// DeviceStatusWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(763, 446);
			this.Controls.Add(this.eventPanel);
			this.Controls.Add(this.markAllReviewedButton);
			this.Controls.Add(this.showLabel);
			this.Controls.Add(this.filterComboBox);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.clickDeviceLabel);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DeviceStatusWindow";
			this.ShowInTaskbar = false;
			this.Text = "Device Status";
			this.contextMenuStrip.ResumeLayout(false);
			this.eventPanel.ResumeLayout(false);
			this.eventPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
