namespace MoistureLinkNeo
{
    // 界面文字表：六种语言，顺序同 X(zh, en, ru, ko, es, ja)；0 = 简体中文（默认）
    public static partial class Lang
    {
        public static readonly string[] Names = { "简体中文", "English", "Русский", "한국어", "Español", "日本語" };
        static readonly string[] Codes = { "zh", "en", "ru", "ko", "es", "ja" };
        static readonly Dictionary<string, string[]> _t = new Dictionary<string, string[]>();

        public static int LangIndex { get; set; }
        public static string LangCode => Codes[LangIndex];

        /// <summary>An unknown code leaves the language as it is.</summary>
        public static void SetByCode(string code)
        {
            int i = Array.IndexOf(Codes, (code ?? "").Trim().ToLowerInvariant());
            if (i >= 0) LangIndex = i;
        }

        public static string X(string zh, string en, string ru, string ko, string es, string ja)
            => new[] { zh, en, ru, ko, es, ja }[LangIndex];

        /// <summary>Current language; a key missing there falls back to English, then to the key.</summary>
        public static string T(string key)
        {
            if (key != null && _t.TryGetValue(key, out var row))
                return !string.IsNullOrEmpty(row[LangIndex]) ? row[LangIndex] : (string.IsNullOrEmpty(row[1]) ? key : row[1]);
            return key ?? "";
        }

        public static string F(string key, params object[] args) => string.Format(T(key), args);

        static void Add(string key, string zh, string en, string ru, string ko, string es, string ja)
            => _t[key] = new[] { zh, en, ru, ko, es, ja };

        static Lang()
        {
            AddTexts();
            AddDialogTexts();
        }
    }
}
