using System.Management;


namespace BranoRa {
    /// <summary>
    /// Walks tokens across lines, blocking until data arrives from the device.
    /// </summary>
    public class DeviceComVersion2nTokenIterator {

        DeviceComVersion2nInfo info;
        private int line;
        private int token;

        public DeviceComVersion2nTokenIterator(DeviceComVersion2nInfo info) {
            this.info = info;
            this.line = 0;
            this.token = 0;
        }

        public string WaitForNextToken(int milliseconds) {

            while (true) {
                // Throws on timeout or abort, so the loop cannot wait forever on a silent device.
                this.info.WaitForLine(line, milliseconds);

                /* If there are tokens on this line, normal exit */
                if (this.info.Tokens.NumTokens(line) > token) break;

                /* No tokens, skip to next line. This happen sometimes when there are multiple
                   consecutive CSUM errors on device data that is being requested. The pattern
                   appears to be a request for data which has not been computed by the device,
                   like a measurement, computing it, the CSUM error, the next request for
                   measurement data, etc. */
                line++;
                token = 0;
            }

            // Returns the token and then moves past it.
            return this.info.Tokens.GetToken(line, token++);
        }

        /// <summary>
        /// Steps back one token, going to the end of earlier lines as needed; lines with no tokens
        /// are skipped.
        /// </summary>
        public void reverse() {
            while (true) {
                token--;
                if (token < 0) {
                    // One past the earlier line's last token; the next pass steps onto it.
                    line--;
                    token = info.Tokens.NumTokens(line);
                } else break;
            }
        }


        /// <summary>
        /// Counts only tokens already received, not ones still on the way.
        /// </summary>
        public int RemainingTokens {
            get {
                int remaining = 0;
                if (info.Tokens.NumLines() > line && info.Tokens.NumTokens(line) > token)
                    remaining += info.Tokens.NumTokens(line) - token;

                for (int i = line + 1; info.Tokens.NumLines() > i; i++)
                    remaining += info.Tokens.NumTokens(i);

                return remaining;
            }
        }

    }

}
