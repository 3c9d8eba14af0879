/*
 * Checks the language table against the program's sources: it reads every .cs file of the app,
 * pulls out the keys passed to Lang.T and Lang.F and the argument counts of formatting calls, and
 * compares them with the private table inside Lang. A third test switches languages in a running
 * window, scans every control for raw keys or missing words, then restarts to see the choice
 * restored. Lang.LangIndex is static and shared, so each test that changes it sets it back to 0 in
 * finally.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MoistureLinkNeo.Tests
{
    /// <summary>The six-language text table against the keys the sources pass to Lang.T / Lang.F.</summary>
    public class LangTests
    {
        /// <summary>Walks up from the test assembly folder (then from this file's build path, for
        /// builds with an output folder outside the tree) to the folder that holds 001_MoistureLinkNeo.</summary>
        static string SrcDir([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            // The test assembly folder is tried first, then this source file's folder, each walked
            // up to the root.
            foreach (var from in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(here) })
                for (var d = new DirectoryInfo(from); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "001_MoistureLinkNeo")))
                        return Path.Combine(d.FullName, "001_MoistureLinkNeo", "src");
            // Neither walk found the folder, so every test that reads sources fails here.
            throw new DirectoryNotFoundException("001_MoistureLinkNeo");
        }

        /// <summary>
        /// File name to file text for the top-level .cs files of src, read once for all tests.
        /// </summary>
        static readonly Dictionary<string, string> Sources = Directory.GetFiles(SrcDir(), "*.cs").ToDictionary(Path.GetFileName, File.ReadAllText);

        /// <summary>
        /// The private static table of Lang: key to one text per language, in Lang.Names order.
        /// </summary>
        static Dictionary<string, string[]> Table() =>
            (Dictionary<string, string[]>)typeof(Lang).GetField("_t", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Contents of each double-quoted literal, escapes kept as written: for Lang.T("a" + b) it
        /// gives a.
        /// </summary>
        static IEnumerable<string> Literals(string s) => Regex.Matches(s, "\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>().Select(m => m.Groups[1].Value);

        /// <summary>Splits the argument list that starts at code[i] (just after "(") at its top-level commas.</summary>
        static List<string> Args(string code, int i)
        {
            // depth counts open brackets, so commas inside nested calls, indexers or initializers
            // do not split.
            var args = new List<string>(); int depth = 0, start = i;
            for (; i < code.Length; i++)
            {
                char c = code[i];
                // Quoted text is skipped to its closing quote, jumping over backslash escapes, so
                // commas and brackets inside strings are ignored.
                if (c == '"' || c == '\'') { for (i++; code[i] != c; i++) if (code[i] == '\\') i++; }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ')' || c == ']' || c == '}') && depth > 0) depth--;
                else if (c == ')' || (c == ',' && depth == 0)) { args.Add(code.Substring(start, i - start).Trim()); start = i + 1; if (c == ')') break; }
            }
            // On text without a closing bracket the list ends at the end of the code, so what
            // follows the last comma is not added.
            return args;
        }

        /// <summary>Every formatting call site: Lang.F(keyExpr, args…) and string.Format(Lang.T("k"), args…);
        /// the keys are the literals in the key expression (a ternary gives two), args a new object[] { … } is unpacked.</summary>
        static List<(string Where, string[] Keys, int Argc)> FormatSites()
        {
            var sites = new List<(string, string[], int)>();
            foreach (var kv in Sources)
                foreach (Match m in Regex.Matches(kv.Value, @"Lang\.F\(|string\.Format\(Lang\.T\("))
                {
                    // For string.Format(Lang.T( the start is moved back before "Lang.T(", so the
                    // first argument is the Lang.T call and its literal is the key.
                    var a = Args(kv.Value, m.Index + m.Length - (m.Value.StartsWith("string") ? "Lang.T(".Length : 0));
                    var rest = a.Skip(1).ToList();
                    // A lone new object[] { … } argument is unpacked; the appended ")" closes it
                    // so Args ends.
                    var arr = rest.Count == 1 ? Regex.Match(rest[0], @"^new\s+object\[\]\s*\{(.*)\}$", RegexOptions.Singleline) : Match.Empty;
                    // Empty pieces are not counted; otherwise each argument after the key counts
                    // as one.
                    int argc = arr.Success ? Args(arr.Groups[1].Value + ")", 0).Count(x => x.Length > 0) : rest.Count;
                    // The 1-based line of the call, for the failure message.
                    int line = kv.Value.Take(m.Index).Count(ch => ch == '\n') + 1;
                    sites.Add((kv.Key + ":" + line, Literals(a[0]).ToArray(), argc));
                }
            return sites;
        }

        static HashSet<string> SourceKeys()
        {
            // Keys given as a direct literal to Lang.T or Lang.F.
            var keys = new HashSet<string>(Sources.Values.SelectMany(s => Regex.Matches(s, @"Lang\.[TF]\(""([^""]*)""").Cast<Match>().Select(m => m.Groups[1].Value)));
            keys.UnionWith(FormatSites().SelectMany(s => s.Keys));
            // Keys built at run time: stage end rules, licence failure codes, request-form field checks.
            keys.UnionWith(new[] { "StageEnd0", "StageEnd1", "StageEnd2" });
            // License.cs sets errKey and the message key is LicErr_ plus that value.
            keys.UnionWith(Regex.Matches(Sources["License.cs"], @"errKey = ""(\w+)""").Cast<Match>().Select(m => "LicErr_" + m.Groups[1].Value));
            // LicenseRequestForm.cs uses its errKey values as keys as they are.
            keys.UnionWith(Regex.Matches(Sources["LicenseRequestForm.cs"], @"errKey = ""(\w+)""").Cast<Match>().Select(m => m.Groups[1].Value));
            return keys;
        }

        [Fact]
        public void EveryKeyHasItsOwnTextInAllSixLanguages()
        {
            var keys = SourceKeys();
            // Spot checks that one key from each source kind was found.
            Assert.Contains("LicErr_mismatch_machine", keys); Assert.Contains("ReqNeedMail", keys); Assert.Contains("RateIdxFmt", keys);
            var t = Table(); var bad = new List<string>();
            try
            {
                for (int i = 0; i < Lang.Names.Length; i++)
                {
                    // Each language is selected in turn, so Lang.T, the mode lists and the fonts
                    // are read for it.
                    Lang.LangIndex = i;
                    foreach (var k in keys)
                    {
                        // A key missing from the table comes back as itself; an empty cell falls back to English.
                        if (!t.TryGetValue(k, out var row) || string.IsNullOrWhiteSpace(row[i]) || Lang.T(k) != row[i]) bad.Add(Lang.LangCode + ":" + k);
                    }
                    var modes = Lang.HeatModes.Concat(Lang.StopModes).ToList();
                    // Four heat modes and three stop modes, all non-blank and all seven distinct
                    // in every language.
                    if (Lang.HeatModes.Length != 4 || Lang.StopModes.Length != 3 || modes.Any(string.IsNullOrWhiteSpace) || modes.Distinct().Count() != 7)
                        bad.Add(Lang.LangCode + ": modes " + string.Join("|", modes));
                    if (string.IsNullOrEmpty(Lang.UIFont) || string.IsNullOrEmpty(Lang.PdfFont)) bad.Add(Lang.LangCode + ": font");
                }
            }
            finally { Lang.LangIndex = 0; }
            // One assert lists every failure found in all languages at once.
            Assert.True(bad.Count == 0, string.Join(", ", bad));
            // A fresh array each read: a caller may not change the table through it.
            Lang.HeatModes[0] = "x"; Assert.NotEqual("x", Lang.HeatModes[0]);
        }

        [Fact]
        public void FormatKeysTakeExactlyTheirCallSitesArguments()
        {
            var sites = FormatSites();
            // Spot checks that known sites were found with the right argument counts, including an
            // unpacked array.
            Assert.Contains(sites, s => s.Keys.Contains("StageCurFmt") && s.Argc == 6);
            Assert.Contains(sites, s => s.Keys.Contains("CurMethodFmt") && s.Argc == 1);
            Assert.Contains(sites, s => s.Keys.Contains("CalibStepFmt") && s.Argc == 2);
            var t = Table(); var bad = new List<string>();
            foreach (var s in sites)
                foreach (var k in s.Keys)
                    for (int i = 0; i < 6; i++)
                    {
                        // A key missing from the table is formatted as itself.
                        string fmt = t.TryGetValue(k, out var row) ? row[i] : k;
                        // Formatting with Argc integers throws when a text refers to an index at
                        // or above Argc.
                        try { string.Format(fmt, Enumerable.Range(0, s.Argc).Select(n => (object)n).ToArray()); }
                        catch (FormatException) { bad.Add($"{s.Where} {k}[{i}] throws"); continue; }
                        for (int n = 0; n < s.Argc; n++)
                            if (!Regex.IsMatch(fmt, @"\{" + n + @"[,:}]")) bad.Add($"{s.Where} {k}[{i}] lacks {{{n}}}");
                    }
            Assert.True(bad.Count == 0, string.Join("\n", bad));
        }

        /// <summary>Controls that show a raw key (a key word that no text of the current language holds),
        /// and buttons, check boxes and card captions without a word.</summary>
        static List<string> Problems(Control root, HashSet<string> keys)
        {
            // Words of all texts in the current language; a key word among them is real text, not
            // a raw key.
            var own = new HashSet<string>(Table().Values.SelectMany(r => r[Lang.LangIndex].Split(' ')));
            bool Raw(string s) => s.Split(' ').Any(w => keys.Contains(w) && !own.Contains(w));
            var bad = new List<string>();
            void Walk(Control c)
            {
                string txt = (c.Text ?? "").Trim();
                // Buttons, check boxes, RoundedButton and Caption controls must show at least one
                // letter.
                bool needsWord = c is ButtonBase || c.GetType().Name == "RoundedButton" || c.GetType().Name == "Caption";
                if (Raw(txt)) bad.Add(c.GetType().Name + " '" + txt + "'");
                else if (needsWord && !txt.Any(char.IsLetter)) bad.Add(c.GetType().Name + " " + c.Name + " has no word");
                if (c is DataGridView g)
                    foreach (DataGridViewColumn col in g.Columns)
                        if (col.Name != "chk" && (string.IsNullOrWhiteSpace(col.HeaderText) || Raw(col.HeaderText))) bad.Add("column '" + col.HeaderText + "'");
                if (c is ComboBox cb)
                    foreach (var it in cb.Items) if (string.IsNullOrWhiteSpace(it?.ToString()) || Raw(it.ToString())) bad.Add("item '" + it + "'");
                // Walks child controls recursively, so nested panels are checked too.
                foreach (Control k in c.Controls) Walk(k);
            }
            Walk(root);
            return bad;
        }

        [Fact]
        public void LanguageComboRelabelsTheWindowAndIsRestoredOnNextStart()
        {
            // Table keys are added as well, so any raw key shown on screen is caught, not just
            // those found in the sources.
            var keys = SourceKeys(); keys.UnionWith(Table().Keys);
            var t = Table();
            string dir;
            try
            {
                using (var h = AppHost.Start())
                {
                    dir = h.Dir;
                    var combo = h.Field<ComboBox>("_cmbLang");
                    var nav = h.Field<Panel>("_navSet");
                    var heat = h.Field<ComboBox>("_cmbHeat");
                    // The last choice, index 2, is the one expected in config.txt and after the
                    // restart.
                    foreach (int i in new[] { 1, 2, 3, 4, 5, 0, 2 })
                    {
                        h.Ui(() => { combo.SelectedIndex = i; });
                        Assert.Equal(i, Lang.LangIndex);
                        // The first Label of the settings navigation panel shows the Settings
                        // text.
                        Assert.Equal(t["Settings"][i], h.Ui(() => nav.Controls.OfType<Label>().First().Text));
                        Assert.Equal(t["HeatMode0"][i], h.Ui(() => heat.Items[0].ToString()));
                        // The window title begins with the AppTitle text.
                        Assert.StartsWith(t["AppTitle"][i], h.Ui(() => h.Form.Text));
                        var bad = h.Ui(() => Problems(h.Form, keys));
                        Assert.True(bad.Count == 0, Lang.Names[i] + ": " + string.Join(" | ", bad));
                    }
                    // Index 2 is written as lang=ru.
                    Assert.Contains("lang=ru", File.ReadAllLines(h.DataPath("config.txt")));
                }
                // The static index is reset to 0 first, so index 2 after the restart can only have
                // come from config.txt.
                Lang.LangIndex = 0;
                using (var h = AppHost.Start(dir: dir))
                {
                    Assert.Equal("ru", Lang.LangCode);
                    var combo = h.Field<ComboBox>("_cmbLang"); var nav = h.Field<Panel>("_navSet");
                    // The combo comes up on the saved language.
                    Assert.Equal(2, h.Ui(() => combo.SelectedIndex));
                    Assert.Equal(t["Settings"][2], h.Ui(() => nav.Controls.OfType<Label>().First().Text));
                }
            }
            finally { Lang.LangIndex = 0; }
        }
    }
}
