/*
 * Describes one message box and shows it with the most specific MessageBox.Show overload whose
 * parts are set, then records the DialogResult and calls the callback. Each constructor sets
 * HasButtons and HasIcon to match the arguments it took. That is how Show tells an unset Buttons
 * or Icon apart from a default enum value.
 */
using System;
using System.Windows.Forms;

namespace BranoRa
{
	public class Message
	{
		public string Text;
		public string Caption;
		public bool HasButtons;
		public MessageBoxButtons Buttons;
		public bool HasIcon;
		public MessageBoxIcon Icon;
		public DialogResult Result;
		public delegate void CompleteCallback(Message sender);
		public CompleteCallback Callback;

		/// <summary>
		/// Gives every constructor the same starting state. Result stays None until Show returns.
		/// </summary>
		private void CommonInit(CompleteCallback callback)
		{
			Callback = callback;
			Text = null;
			Caption = null;
			HasButtons = false;
			HasIcon = false;
			Result = DialogResult.None;
		}

		public Message(CompleteCallback callback, string text)
		{
			CommonInit(callback);
			Text = text;
		}

		public Message(CompleteCallback callback, string text, string caption)
		{
			CommonInit(callback);
			Text = text;
			Caption = caption;
		}

		public Message(CompleteCallback callback, string text, string caption, MessageBoxButtons buttons)
		{
			CommonInit(callback);
			Text = text;
			Caption = caption;
			Buttons = buttons;
			HasButtons = true;
		}

		public Message(CompleteCallback callback, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			CommonInit(callback);
			Text = text;
			Caption = caption;
			Buttons = buttons;
			HasButtons = true;
			Icon = icon;
			HasIcon = true;
		}

		/// <summary>
		/// The icon is used only when buttons and caption are also set, and the caption only
		/// together with text. A message without Text throws before anything is shown, and the
		/// callback is not called. MessageBox.Show blocks until the user closes the box, so
		/// Callback runs after that.
		/// </summary>
		public void Show()
		{
			if(HasIcon && HasButtons && Caption != null && Text != null)
			{
				Result = MessageBox.Show(Text, Caption, Buttons, Icon);
			}
			else if(HasButtons && Caption != null && Text != null)
			{
				Result = MessageBox.Show(Text, Caption, Buttons);
			}
			else if(Caption != null && Text != null)
			{
				Result = MessageBox.Show(Text, Caption);
			}
			else if(Text != null)
			{
				Result = MessageBox.Show(Text);
			}
			else
			{
				throw new Exception("Invalid message configuration.");
			}
			if(Callback != null)
				Callback(this);
		}
	}
}
