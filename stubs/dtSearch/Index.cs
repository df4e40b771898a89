// Stand-in for the dtSearch engine (dtSearch.Engine): the index, kept as one plain file in the index folder,
// one document a line (name, fields as tab-separated name/value pairs, text).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace dtSearch.Engine
{
    /// <summary>
    /// A document of the index.
    /// </summary>
    internal class IndexedDocument
    {
        public string Name;
        public string Fields;
        public string Text;

        /// <summary>
        /// The words of each field by field name (lower case), and of the text under the empty name.
        /// </summary>
        public List<KeyValuePair<string, string[]>> Words()
        {
            List<KeyValuePair<string, string[]>> words = new List<KeyValuePair<string, string[]>>();
            string[] parts = (Fields ?? "").Split('\t');
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                words.Add(new KeyValuePair<string, string[]>(parts[i].ToLowerInvariant(), Index.Tokenize(parts[i + 1])));
            }
            words.Add(new KeyValuePair<string, string[]>("", Index.Tokenize(Text)));
            return words;
        }
    }

    /// <summary>
    /// The documents of one index folder, in the order they were first added.
    /// </summary>
    internal class Index
    {
        internal const string FileName = "dtSearchIndex.txt";
        private const string Header = "dtSearch stand-in index";
        private static readonly Regex WordPattern = new Regex(@"[\p{L}\p{N}_]+", RegexOptions.Compiled);

        public DateTime Created = DateTime.Now;
        public List<IndexedDocument> Documents = new List<IndexedDocument>();
        private Dictionary<string, IndexedDocument> _byName = new Dictionary<string, IndexedDocument>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The lower-case words of the text.</summary>
        public static string[] Tokenize(string text)
        {
            MatchCollection matches = WordPattern.Matches(text ?? "");
            string[] words = new string[matches.Count];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = matches[i].Value.ToLowerInvariant();
            }
            return words;
        }

        /// <summary>The index file of the folder.</summary>
        public static string PathOf(string indexPath)
        {
            return Path.Combine(indexPath, FileName);
        }

        /// <summary>Reads the index of the folder; an IOException when there is none.</summary>
        public static Index Open(string indexPath)
        {
            string file = PathOf(indexPath);
            if (!File.Exists(file))
            {
                throw new IOException("Unable to open index " + indexPath);
            }
            Index index = new Index();
            lock (typeof(Index))
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                if (lines.Length == 0 || !lines[0].StartsWith(Header + "\t"))
                {
                    throw new IOException("Not an index: " + indexPath);
                }
                index.Created = new DateTime(long.Parse(lines[0].Substring(Header.Length + 1)));
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    index.Set(Unescape(parts[0]), Unescape(parts[1]), Unescape(parts[2]));
                }
            }
            return index;
        }

        /// <summary>Adds the document, or replaces the one of the same name.</summary>
        public void Set(string name, string fields, string text)
        {
            IndexedDocument document;
            if (!_byName.TryGetValue(name, out document))
            {
                document = new IndexedDocument();
                document.Name = name;
                _byName[name] = document;
                Documents.Add(document);
            }
            document.Fields = fields;
            document.Text = text;
        }

        /// <summary>Removes the named document; whether there was one.</summary>
        public bool Remove(string name)
        {
            IndexedDocument document;
            if (!_byName.TryGetValue(name, out document))
            {
                return false;
            }
            _byName.Remove(name);
            Documents.Remove(document);
            return true;
        }

        /// <summary>Writes the index into the folder, replacing the file whole.</summary>
        public void Save(string indexPath)
        {
            Directory.CreateDirectory(indexPath);
            StringBuilder builder = new StringBuilder();
            builder.Append(Header).Append('\t').Append(Created.Ticks).Append('\n');
            foreach (IndexedDocument document in Documents)
            {
                builder.Append(Escape(document.Name)).Append('\t').Append(Escape(document.Fields)).Append('\t').Append(Escape(document.Text)).Append('\n');
            }
            lock (typeof(Index))
            {
                string temporary = PathOf(indexPath) + ".tmp";
                File.WriteAllText(temporary, builder.ToString(), Encoding.UTF8);
                if (File.Exists(PathOf(indexPath)))
                {
                    File.Delete(PathOf(indexPath));
                }
                File.Move(temporary, PathOf(indexPath));
            }
        }

        private static string Escape(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string value)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    c = value[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
