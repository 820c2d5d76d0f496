using System;
using System.Windows.Forms;

namespace BranoRa
{
    /// <summary>
    /// Appends to the text boxes that log as the program runs. Under Mono, a text box that scrolls
    /// while other threads run message loops of their own can hang the process (mono/mono#20598),
    /// and this program runs several; there the text is set without moving the caret, so nothing
    /// scrolls.
    /// </summary>
    static class LogTextBox
    {
        private static readonly bool mono = Type.GetType("Mono.Runtime") != null;

        public static void Append(TextBoxBase textbox, string text)
        {
            if (mono)
                textbox.Text += text;
            else
                textbox.AppendText(text);
        }
    }
}
