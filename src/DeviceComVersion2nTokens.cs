/*
 * Collects ASCII text that arrives in arbitrary pieces, splits it into lines on '\n' and each line
 * into space-separated tokens, and serves them by line and token index. A trailing partial line is
 * held until its newline arrives. Every access locks the token list, so the receiving thread can
 * append while another thread reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;

namespace BranoRa
{
    public class DeviceComVersion2nTokens
    {
        /// <summary>
        /// Text after the last '\n' seen; it is prefixed to the next piece of data.
        /// </summary>
        private string next_received;
        private List<string[]> received;

        public DeviceComVersion2nTokens()
        {
            next_received = "";
            received = new List<string[]>();
        }

        public int NumLines() {
            int lines;
            lock (received) {
                lines = received.Count();
            }

            return lines;
        }

        /// <summary>
        /// Returns 0 for a line not yet received instead of throwing.
        /// </summary>
        public int NumTokens(int line) {
            int num;
            lock (received) {
                if (received.Count() <= line) num = 0;
                else num = received[line].GetLength(0);
            }
            return num;
        }

        public string GetToken(int line, int token) {
            string s;
            lock (received) {
                // Consecutive spaces produce empty tokens that NumTokens counts: "a  b" gives
                // three tokens, and the middle one is empty.
                s = received[line][token].Trim();
            }
            return s;
        }

        public string[] GetTokens(int line) {
            string[] tokens;
            lock (received)
            {
                // The caller gets the stored array itself.
                tokens = received[line];
            }
            return tokens;
        }

        public string GetLine(int line) {
            string s;
            lock (received) {
                s = "";
                for (int token = 0; token < received[line].GetLength(0); token++) {
                    if (token > 0) s += " ";
                    s += received[line][token].Trim();
                }
            }
            return s;
        }

        public void Received(byte[] data, int offset, int size) {

            lock (received) {
                string str = next_received + Encoding.ASCII.GetString(data, offset, size);

                int next_valid = 0;
                for (int i = 0; i < str.Length; i++) {
                    if (str[i] == '\n') {
                        string line = str.Substring(next_valid, i - next_valid);
                        // Trimming also removes the '\r' of a "\r\n" line ending.
                        line = line.Trim();
                        next_valid = i + 1;

                        // Blank lines are skipped, so line indexes count only non-empty lines.
                        if (line.Length == 0) continue; /* skip lines with no data */
                        string[] tokens = line.Split(new [] { ' ' });

                        received.Add(tokens);
                    }
                }

                // For example, "A 1\nB" adds the tokens ["A","1"] and keeps "B" for the next call.
                if (next_valid < str.Length)
                    next_received = str.Substring(next_valid, str.Length - next_valid);
                else
                    next_received = "";
            }
        }
    }
}
