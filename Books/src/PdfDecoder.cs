/*
 * Decodes book data in place with a keystream built from a 256-byte permutation, keyed per block
 * from text and a block size carried in the file name. The name is split on '!': its second field
 * is the key text and its third, plus a fixed offset, is the block length, the same sum that
 * GetChunkSize returns. vmpcv3 starts at the block that contains begin and rebuilds the
 * permutation through ksa at each block boundary. It XORs keystream bytes only into positions at
 * or after begin. Since every block restarts the keystream, a byte range can be decoded without
 * processing earlier blocks.
 */
using System;

namespace Books
{
    /// <summary>
    /// Keystream state: i is the permutation, s and n are its two indices, vs is the block length
    /// and cp is the key text.
    /// </summary>
    public class PdfDecoderData
    {
        public string cp;
        public int begin;
        public int s, vs;
        public byte[] i;
        public byte n;
        public string title;
    }
    public class PdfDecoder
    {
        private PdfDecoderData prinoria;
        private const string g_cp = "afrika";
        private const int g_vs = 1499, g_vs0 = 1499;
        /// <summary>
        /// A name without '!' gives 500 + 1499 = 1999. A name like "a!k!500" gives 500 + 1499 =
        /// 1999, the same block length vmpcv3 derives from that name.
        /// </summary>
        public static int GetChunkSize(string filename)
        {
            if (filename.IndexOf('!') < 0)
                return 500 + g_vs0;
            var arr = filename.Split('!');

            return int.Parse(arr[2]) + g_vs;
        }
        /// <summary>
        /// t holds the bytes found at file offset begin and is overwritten with the decoded bytes;
        /// filename must have at least three '!'-separated fields.
        /// </summary>
        public void vmpcv3(byte[] t, string filename, int begin)
        {
            try
            {
                // prinoriaReset then replaces the configured key and block length with the ones
                // from the file name.
                prinoria = prinoriaConfig();
                var arr = filename.Split('!');
                var cp = arr[1];
                var vs = int.Parse(arr[2]);
                var book_title = "book title";
                prinoriaReset(cp, vs, book_title);
                prinoria.begin = begin;
                PdfDecoderData memory = prinoria;
                memory.i = new byte[256];
                byte tempSwap;
                // Decoding starts at the beginning of the key block that holds begin.
                for (int position = begin - begin % prinoria.vs; position < begin + t.Length; ++position)
                {
                    // With vs 1999 and begin 4500, the loop starts at 3998 and reseeds there. The
                    // state then advances through the 502 positions before 4500 without writing,
                    // and reseeds again at 5997.
                    if (position % prinoria.vs == 0)
                    {
                        this.ksa(prinoria.cp, position, memory);
                    }
                    tempSwap = memory.i[memory.s];
                    // Each step moves n through the permutation, outputs a byte picked by a triple
                    // lookup, then swaps entries s and n and advances s, which wraps at 256
                    // because it is a byte.
                    memory.n = memory.i[(memory.n + tempSwap) % 256];
                    // Positions before begin still advance the state, which keeps the keystream
                    // aligned with the block start.
                    if (position - begin >= 0)
                    {
                        t[position - begin] =
                            (byte)(t[position - begin] ^
                                memory.i[(memory.i[memory.i[memory.n]] + 1) % 256]);
                    }
                    memory.i[memory.s] = memory.i[memory.n];
                    memory.i[memory.n] = tempSwap;
                    memory.s = (byte)(memory.s + 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed file name, is only reported; t keeps whatever
                // was decoded up to that point.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        /// <summary>
        /// Resets memory.i to a keyed permutation for the block starting at position; memory.i must
        /// already hold 256 bytes.
        /// </summary>
        public void ksa(string key, int position, PdfDecoderData memory)
        {
            byte[] blockKey = new byte[256];
            string positionText = position.ToString();
            for (int k = 0; k < key.Length; ++k)
            {
                // Each key character is XORed with a decimal digit of the position, cycling the
                // digits; position 3998 uses the digits of "3998".
                blockKey[k] = (byte)(key[k] ^ positionText[k % positionText.Length]);
            }
            int index = 0;
            int count = 0;
            byte tempSwap;
            for (index = 0; index < 256; ++index)
            {
                memory.i[index] = (byte)index;
            }
            // Three full passes of the swap schedule over the identity permutation.
            for (int i = 0; i < 3; i++)
            {
                for (index = 0; index < 256; ++index)
                {
                    count = ((count + memory.i[index] + blockKey[index % key.Length])
                        % 256);
                    tempSwap = memory.i[index];
                    memory.i[index] = memory.i[count];
                    memory.i[count] = tempSwap;
                }
            }
            // Both indices restart at zero so every block's keystream starts from the same state.
            memory.n = (byte)(memory.s = 0);
        }
        public PdfDecoderData prinoriaConfig()
        {
            var result = new PdfDecoderData();
            result.cp = g_cp;
            result.vs = g_vs;
            result.i = new byte[0];
            result.begin = 0;
            return result;
        }
        public void prinoriaReset(string cp, int vs, string nm)
        {
            prinoria.cp = cp;
            // The fixed offset is added here, so vs is the third name field plus 1499.
            prinoria.vs = vs + g_vs;
            prinoria.begin = 0;
            prinoria.i = new byte[0];
            prinoria.title = nm;
        }

    }
}
