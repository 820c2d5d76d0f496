/*
 * Walks a DeviceComVersion2nTokens store one line at a time and keeps only the non-blank tokens of
 * the current line, together with a count that matches them.
 */
using System.Collections.Generic;
using System.Management;

namespace BranoRa
{
    internal class ComTokenProcessor2n
    {
        public int CurrentLine { get; private set;  }
        public List<string> currentTokens;
        public int currentTokenCount { get; private set; }

        DeviceComVersion2nTokens tokens;

        public ComTokenProcessor2n(DeviceComVersion2nTokens tokens)
        {
            this.tokens = tokens;
            this.CurrentLine = -1;
        }

        public void NextTokenLine() {
            this.CurrentLine++;

            currentTokens = new List<string>();

            // The count starts at the raw token total and drops by one for each blank token. It
            // ends equal to currentTokens.Count, so for "a  b" it goes from 3 to 2.
            currentTokenCount = tokens.NumTokens(CurrentLine);

            foreach (string s in tokens.GetTokens(CurrentLine))
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    currentTokenCount--;
                }
                else
                {
                    currentTokens.Add(s);
                }
            }
        }
    }
}
