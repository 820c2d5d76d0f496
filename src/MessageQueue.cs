/*
 * Holds a single queue of Message objects and hands them in arrival order to the receivers
 * attached by SetReceiver. Messages added before any receiver exists wait in the list and are
 * delivered when SetReceiver is called. Delivery happens on the thread that called AddMessage or
 * SetReceiver.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.Threading;

namespace BranoRa
{
	public class MessageQueue
	{
		private static volatile MessageQueue instance;
		private static object syncRoot = new Object();

		public delegate void MessageReceivedDelegate(Message message);
		private event MessageReceivedDelegate MessageReceived;

		private List<Message> _messages;

		public static bool IsInitialized { get { return (instance != null);}}

		public static MessageQueue Instance
		{
			get
			{
				  if (instance == null)
				  {
						lock (syncRoot)
						{
							if (instance == null)
								 instance = new MessageQueue();
						}
				  }

				  return instance;
			}
		}

		private MessageQueue()
		{
			_messages = new List<Message>();
			MessageReceived = null;
		}

		/// <summary>
		/// Takes the head of the list under its lock, then releases the lock while the receiver
		/// runs so a receiver can add messages, and takes it again afterwards. locked records
		/// whether the lock is held, so finally exits only when it is, even if a receiver throws.
		/// </summary>
		private void ProcessMessages()
		{
			Monitor.Enter(Instance._messages);
			bool locked = true;
			try
			{
				while(Instance._messages.Count > 0)
				{
					// With no receiver the loop stops and the messages stay queued.
					if(Instance.MessageReceived == null)
					{
						break;
					}
					Message message = Instance._messages[0];
					Instance._messages.RemoveAt(0);
					Monitor.Exit(Instance._messages);
					locked = false;
					Instance.MessageReceived(message);
					Monitor.Enter(Instance._messages);
					locked = true;
				}
			}
			finally
			{
				if(locked)
					Monitor.Exit(Instance._messages);
			}
		}

		public static void AddMessage(Message message)
		{
			lock(Instance._messages)
			{
				Instance._messages.Add(message);
			}
			Instance.ProcessMessages();
		}

		public static void SetReceiver(MessageReceivedDelegate message_received)
		{
			// Attaching the same delegate twice adds it twice to the multicast event, so each
			// message would then reach it twice.
			Instance.MessageReceived += message_received;
			Instance.ProcessMessages();
		}

	}
}
