/*
 * Plain container for ebook JSON: rows as object arrays in subset, plus page, total and string
 * metadata.
 */
namespace Books {
    public class EbookJson {
        public object[][] subset;
        public int page;
        public int total;
        public string from;
        public string to;
        public string viewed;
        public string pics;
        public string DataDate;
        public string DataFrom;
        public string MsgDate;
    }
}
