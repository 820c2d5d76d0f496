/*
 * Parses a byte stream of HTTP responses with chunked transfer encoding and raises Decoded with
 * each non-empty chunk body. Received appends input to a growable buffer, then Process runs a
 * state machine. HEADER reads up to the blank line and checks for a 200 status and chunked
 * encoding. BODY walks size-line, data, CRLF chunks until a zero-size chunk or a new "HTTP"
 * response. BAD skips input up to an empty line. Consumed bytes are shifted out of the front of
 * the buffer, and last_eol is the scan position within what remains.
 */
using System;
using System.Text;

namespace BranoRa
{
    public class HTTPDecoder
    {
        private object _sync;
        private byte[] buffer;
        private int bytes_in_buffer;
        public event DecodedDelegate Decoded;
        private int last_eol;
        private State state;

        public HTTPDecoder() {
           _sync = new object();

            buffer = new byte[4096];
            bytes_in_buffer = 0;

            Decoded = null;

            last_eol = 0;
            state = State.HEADER;
        }

        /// <summary>
        /// Drops the first num_bytes bytes by copying the rest down. With 10 bytes held and
        /// num_bytes 4, old bytes 4..9 end up at 0..5.
        /// </summary>
        public void dump_bytes(int num_bytes)
        {
            bytes_in_buffer -= num_bytes;
            for (int b = 0; b < bytes_in_buffer; b++)
                buffer[b] = buffer[b + num_bytes];
        }

        public delegate void DecodedDelegate(byte[] data, int offset, int size);

        private enum State
        {
            HEADER,
            BODY,
            BAD
        };

        public void Received(byte[] data, int offset, int size) {
            lock (_sync) {
                /* Ensure we have enough space for the new data */
                if (bytes_in_buffer + size > buffer.Length) {
                    /* double the buffer size until we are big enough. */
                    int new_buffer_size = buffer.Length * 2;
                    // The size doubles until it fits. With 4000 bytes held in 4096 and 5000
                    // arriving, 9000 are needed, so the size goes 8192 and then 16384.
                    for (; new_buffer_size < bytes_in_buffer + size; new_buffer_size = 2 * new_buffer_size);

                    /* Allocate and fill new buffer */
                    byte[] new_buffer = new byte[new_buffer_size];
                    for (int b = 0; b < bytes_in_buffer; b++)
                        new_buffer[b] = buffer[b];

                    /* replace old buffer with new one */
                    buffer = new_buffer;
                }

                /* Copy data to the end of the buffer */
                for (int b = 0; b < size; b++) buffer[bytes_in_buffer + b] = data[offset + b];
                bytes_in_buffer += size;
            }

            Process();
        }

        private bool ProcessHeader() {

            // Resumes from last_eol and stops one byte short of the end, so a trailing '\r' is
            // rechecked once its '\n' arrives.
            for (int b = last_eol; b < bytes_in_buffer - 1 && state == State.HEADER; b++)
                if (buffer[b] == '\r' && buffer[b + 1] == '\n') {
                    // A CRLF at the start of a line ends the header. The last_eol > 0 test keeps a
                    // CRLF at the very start of the buffer from counting.
                    if (last_eol == b && last_eol > 0) state = State.BODY;
                    last_eol = b + 2;
                }

            if (state != State.HEADER) {
                string header = Encoding.ASCII.GetString(buffer, 0, last_eol).ToUpper();
                // The header is uppercased first, so the match ignores case. A failing header
                // switches to BAD, but its bytes are still dropped below.
                if (header.IndexOf("HTTP/1.1 200 OK") < 0 || header.IndexOf("TRANSFER-ENCODING: CHUNKED") < 0) {
                    Debug.log("Header \"" + header.Replace("\r\n", "\\r\\n") + "\" is not valid.");
                    state = State.BAD;
                }

                if (last_eol != 116) System.Console.Write("Error?");
                dump_bytes(last_eol);
                last_eol = 0;
                return true;
            } else return false;

        }

        private bool ProcessBody()
        {
            bool need_more_data = true;

            while (last_eol < bytes_in_buffer)
            {
                // "HTTP" where a chunk size line is expected means a new response has started.
                if (bytes_in_buffer - last_eol >= 4) {
                    string data = Encoding.ASCII.GetString(buffer, last_eol, 4);
                    if (data.Equals("HTTP")) {
                        this.state = State.HEADER;
                        break;
                    }
                }


                int eol = last_eol;
                eol++;
                // The size field is read as at most 7 hex digits, so a chunk size is never above
                // 0xFFFFFFF.
                for (; eol < bytes_in_buffer - 1 && eol - last_eol <= 7; eol++)
                    if (buffer[eol] == '\r' && buffer[eol + 1] == '\n')
                        break;

                int charcount = eol - last_eol;
                // If the scan reached the buffer end without a CRLF, charcount is one less than
                // the bytes left, so this test is true and parsing waits for more input. A false
                // return stops Process until Received brings more bytes.
                if (charcount < 1 || bytes_in_buffer - last_eol < 4 + charcount)
                {
                    need_more_data = false;
                    break;
                }

                int chunksize = 0;
                try
                {
                    // The size is hexadecimal, so "1A" gives 26.
                    chunksize = System.Convert.ToInt32(Encoding.ASCII.GetString(buffer, last_eol, charcount), 16);

                    if (buffer[last_eol + charcount] != '\r' || buffer[last_eol + charcount + 1] != '\n')
                        throw new Exception("Chunk size must end with \\r\\n");

                }
                catch (Exception e)
                {
                    string sample = Encoding.ASCII.GetString(buffer, last_eol, bytes_in_buffer - last_eol).Replace("\r", "\\r").Replace("\n", "\\n");
                    Debug.log("Exception " + e.Message + " when reading chunk size " + Encoding.ASCII.GetString(buffer, last_eol, charcount) + ": " + sample);
                    state = State.BAD;
                    break;
                }

                // A whole chunk is size text + CRLF + data + CRLF. "5\r\nhello\r\n" is 1 + 2 + 5 +
                // 2 = 10 bytes.
                if (charcount + 2 + chunksize + 2 > bytes_in_buffer - last_eol)
                {
                    need_more_data = false;
                    break;
                }

                if (buffer[last_eol + charcount + 2 + chunksize] != '\r' || buffer[last_eol + charcount + 2 + chunksize + 1] != '\n')
                {
                    string chunk = Encoding.ASCII.GetString(buffer, last_eol, charcount + 2 + chunksize + 2);
                    Debug.log("Invalid chunk: " + chunk);
                    state = State.BAD;
                    break;
                }

                if (chunksize > 0)
                    try
                    {
                        // Handlers get the internal buffer with an offset. It is valid only during
                        // the call, because later steps shift and overwrite it. Handler exceptions
                        // are logged and ignored so that decoding continues.
                        if (Decoded != null)
                            Decoded(buffer, last_eol + charcount + 2, chunksize);
                    }
                    catch (Exception e)
                    {
                        Debug.log("Ignored expection " + e.Message + Environment.NewLine + e.StackTrace);
                    }
                else state = State.HEADER;

                last_eol = last_eol + charcount + 2 + chunksize + 2;
            }

            // Drops all completed chunks. A partial chunk stays at the buffer start for the next
            // call.
            dump_bytes(last_eol);
            last_eol = 0;
            return need_more_data;
        }

        private bool ProcessBad()
        {
            // Skips whole lines until an empty one, drops through it and returns to HEADER.
            // Without an empty line it keeps last_eol and waits for more input.
            for (int b = last_eol; b < bytes_in_buffer - 1; b++)
            {
                if (buffer[b] == '\r' && buffer[b + 1] == '\n')
                {
                    if (last_eol == b)
                    {
                        state = State.HEADER;
                        dump_bytes(last_eol + 2);
                        last_eol = 0;
                        return true;
                    }
                    else
                    {
                        last_eol = b + 2;
                        // Skips the '\n' of the pair just matched.
                        b++;
                    }
                }
            }
            return false;
        }

        private void Process() {

            bool process = true;

            lock (_sync) {
                // Keeps switching states while a step reports progress and unscanned bytes remain.
                while (process && bytes_in_buffer - last_eol > 0) {
                    if (state == State.HEADER) process = ProcessHeader();
                    else if (state == State.BODY) process = ProcessBody();
                    else if (state == State.BAD) process = ProcessBad();
                }
            }

        }

    }
}
