namespace MimeVo {
    internal class Mode {
        public string Key, Label;
        public int W, H, Full, Record;
        /// <summary>
        /// Stores each argument unchanged in its matching public field, with no validation.
        /// </summary>
        public Mode(string k, string l, int w, int h, int f, int r) { Key = k; Label = l; W = w; H = h; Full = f; Record = r; }
    }
}
