using System;

namespace Books
{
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
        public static int GetChunkSize(string filename)
        {
            if (filename.IndexOf('!') < 0)
                return 500 + g_vs0;
            var arr = filename.Split('!');

            return int.Parse(arr[2]) + g_vs;
        }
        public void vmpcv3(byte[] t, string filename, int begin)
        {
            try
            {
                prinoria = prinoriaConfig();
                var arr = filename.Split('!');
                var book_id = arr[0];
                var cp = arr[1];
                var vs = int.Parse(arr[2]);
                var book_title = "book title";
                prinoriaReset(cp, vs, book_title);
                prinoria.begin = begin;
                string k1 = prinoria.cp;
                PdfDecoderData memory = prinoria;
                memory.i = new byte[256];
                int begin2 = prinoria.begin;
                byte tempSwap;
                int qps = 0 - (begin2 % prinoria.vs);
                for (int resetSharedBytePointer = begin2 + qps; resetSharedBytePointer < begin2 + t.Length; ++resetSharedBytePointer)
                {
                    if (resetSharedBytePointer % prinoria.vs == 0)
                    {
                        this.ksa(k1, resetSharedBytePointer, memory);
                    }
                    tempSwap = memory.i[memory.s];
                    memory.n = memory.i[((int)memory.n + tempSwap) % 256];
                    if (resetSharedBytePointer - begin2 >= 0)
                    {
                        t[resetSharedBytePointer - begin2] =
                            (byte)((int)t[resetSharedBytePointer - begin2] ^
                                (int)memory.i[(((int)memory.i[(int)memory.i[(int)memory.n]]) + 1) % 256]);
                    }
                    memory.i[memory.s] = memory.i[(int)memory.n];
                    memory.i[(int)memory.n] = tempSwap;
                    memory.s = (byte)(memory.s + 1);
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        public void ksa(string k1, int k2, PdfDecoderData memory)
        {
            byte[] k14 = new byte[256];
            string str = k2.ToString() ?? "";
            for (int resetSharedBytePointer = 0; resetSharedBytePointer < k1.Length; ++resetSharedBytePointer)
            {
                k14[resetSharedBytePointer] = (byte)(((int)k1[resetSharedBytePointer]) ^ str[resetSharedBytePointer % str.Length]);
            }
            int phraseSize = 0;
            int count = 0;
            byte tempSwap;
            for (phraseSize = 0; phraseSize < 256; ++phraseSize)
            {
                memory.i[phraseSize] = (byte)phraseSize;
            }
            for (int i = 0; i < 3; i++)
            {
                for (phraseSize = 0; phraseSize < 256; ++phraseSize)
                {
                    count = ((count + (int)memory.i[phraseSize] + (int)k14[phraseSize % k1.Length])
                        % 256);
                    tempSwap = memory.i[phraseSize];
                    memory.i[phraseSize] = memory.i[count];
                    memory.i[count] = tempSwap;
                }
            }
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
            prinoria.vs = vs / 1 + g_vs;
            prinoria.begin = 0;
            prinoria.i = new byte[0];
            prinoria.title = nm;
        }

    }
}
