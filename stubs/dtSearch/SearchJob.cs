// Stand-in for the dtSearch engine (dtSearch.Engine): searches of an index. A request is made of words
// (case-insensitive, * and ? wildcards; words side by side make a phrase), "quoted phrases", and, or, and not,
// parentheses and "field contains word"; a file condition xfilter(name "pattern") keeps the documents whose name
// matches the pattern.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace dtSearch.Engine
{
    /// <summary>
    /// Is told of each document a search finds.
    /// </summary>
    public interface ISearchStatusHandler
    {
        /// <summary>Called for each document found.</summary>
        void OnFound(SearchResultsItem item);
    }

    /// <summary>
    /// A document found by a search.
    /// </summary>
    public class SearchResultsItem
    {
        /// <summary>The document's name.</summary>
        public string Filename { get; set; }
        /// <summary>The number of hits in the document.</summary>
        internal int HitCount { get; set; }
    }

    /// <summary>
    /// The documents found by a search, best first.
    /// </summary>
    public class SearchResults
    {
        private List<SearchResultsItem> _items = new List<SearchResultsItem>();

        internal SearchResults(List<SearchResultsItem> items)
        {
            _items = items;
        }

        /// <summary>The number of documents found.</summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>The document selected by GetNthDoc.</summary>
        public SearchResultsItem CurrentItem { get; private set; }

        /// <summary>Selects the nth document; whether there is one.</summary>
        public bool GetNthDoc(int index)
        {
            CurrentItem = index >= 0 && index < _items.Count ? _items[index] : null;
            return CurrentItem != null;
        }
    }

    /// <summary>
    /// Searches indexes for the documents that match a request.
    /// </summary>
    public class SearchJob : IDisposable
    {
        private JobErrorInfo _errors = new JobErrorInfo();
        private SearchResults _results = new SearchResults(new List<SearchResultsItem>());
        private StringCollection _indexesToSearch = new StringCollection();

        /// <summary>The request.</summary>
        public string Request { get; set; }
        /// <summary>Empty, or xfilter(name "pattern").</summary>
        public string FileConditions { get; set; }
        /// <summary>The most documents returned; 0 for all.</summary>
        public int MaxFilesToRetrieve { get; set; }
        /// <summary>An ISearchStatusHandler told of each document found.</summary>
        public object StatusHandler { get; set; }

        /// <summary>The index folders to search.</summary>
        public StringCollection IndexesToSearch
        {
            get { return _indexesToSearch; }
        }

        /// <summary>The errors of the last run.</summary>
        public JobErrorInfo Errors
        {
            get { return _errors; }
        }

        /// <summary>The documents found by the last run.</summary>
        public SearchResults Results
        {
            get { return _results; }
        }

        /// <summary>Runs the search; a request it can't parse or an index it can't open ends up in Errors.</summary>
        public void Execute()
        {
            _errors = new JobErrorInfo();
            List<SearchResultsItem> found = new List<SearchResultsItem>();
            try
            {
                Query query = new QueryParser(Request).Parse();
                Regex nameFilter = ParseFileConditions(FileConditions);
                foreach (string indexPath in _indexesToSearch)
                {
                    foreach (IndexedDocument document in Index.Open(indexPath).Documents)
                    {
                        int hits = query.Hits(document.Words());
                        if (hits > 0 && (nameFilter == null || nameFilter.IsMatch(document.Name)))
                        {
                            SearchResultsItem item = new SearchResultsItem();
                            item.Filename = document.Name;
                            item.HitCount = hits;
                            found.Add(item);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _errors.Add(exception.Message);
                found.Clear();
            }
            List<SearchResultsItem> best = found.OrderByDescending(item => item.HitCount).ToList();
            if (MaxFilesToRetrieve > 0 && best.Count > MaxFilesToRetrieve)
            {
                best.RemoveRange(MaxFilesToRetrieve, best.Count - MaxFilesToRetrieve);
            }
            ISearchStatusHandler handler = StatusHandler as ISearchStatusHandler;
            foreach (SearchResultsItem item in best)
            {
                if (handler != null)
                {
                    handler.OnFound(item);
                }
            }
            _results = new SearchResults(best);
        }

        private static Regex ParseFileConditions(string conditions)
        {
            if (string.IsNullOrWhiteSpace(conditions))
            {
                return null;
            }
            Match match = Regex.Match(conditions, "^\\s*xfilter\\s*\\(\\s*name\\s+\"([^\"]*)\"\\s*\\)\\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new FormatException("Syntax error in file conditions: " + conditions);
            }
            return Query.Wildcard(match.Groups[1].Value);
        }

        /// <summary>Releases the job.</summary>
        public void Dispose()
        {
            StatusHandler = null;
        }
    }

    /// <summary>
    /// A parsed request: counts its hits in a document's words, 0 when the document does not match.
    /// </summary>
    internal abstract class Query
    {
        public abstract int Hits(List<KeyValuePair<string, string[]>> words);

        /// <summary>The pattern with * and ? wildcards as a whole-string, case-insensitive expression.</summary>
        public static Regex Wildcard(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    internal class PhraseQuery : Query
    {
        private string _field;
        private List<Regex> _words = new List<Regex>();

        public PhraseQuery(string field, IEnumerable<string> words)
        {
            _field = field;
            foreach (string word in words)
            {
                _words.Add(Wildcard(word));
            }
        }

        public override int Hits(List<KeyValuePair<string, string[]>> words)
        {
            int hits = 0;
            foreach (KeyValuePair<string, string[]> field in words)
            {
                if (_field != null && !_field.Equals(field.Key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                for (int start = 0; start + _words.Count <= field.Value.Length; start++)
                {
                    int i = 0;
                    while (i < _words.Count && _words[i].IsMatch(field.Value[start + i]))
                    {
                        i++;
                    }
                    if (i == _words.Count)
                    {
                        hits++;
                    }
                }
            }
            return hits;
        }
    }

    internal class BooleanQuery : Query
    {
        private string _operator;
        private Query _left;
        private Query _right;

        public BooleanQuery(string op, Query left, Query right)
        {
            _operator = op;
            _left = left;
            _right = right;
        }

        public override int Hits(List<KeyValuePair<string, string[]>> words)
        {
            int right = _right.Hits(words);
            if (_operator == "not")
            {
                return right > 0 ? 0 : _left.Hits(words);
            }
            int left = _left.Hits(words);
            if (_operator == "and")
            {
                return left > 0 && right > 0 ? left + right : 0;
            }
            return left + right;
        }
    }

    /// <summary>
    /// Parses requests: or binds loosest, then and (also "and not"), then parentheses, phrases and
    /// "field contains phrase".
    /// </summary>
    internal class QueryParser
    {
        private List<string> _tokens = new List<string>();
        private int _position;
        private string _request;

        public QueryParser(string request)
        {
            _request = request ?? "";
            foreach (Match match in Regex.Matches(_request, "\"[^\"]*\"?|[()]|[^\\s()\"]+"))
            {
                _tokens.Add(match.Value);
            }
        }

        public Query Parse()
        {
            Query query = ParseOr();
            if (_position < _tokens.Count)
            {
                throw Error();
            }
            return query;
        }

        private FormatException Error()
        {
            return new FormatException("Syntax error in search request: " + _request);
        }

        private string Peek()
        {
            return _position < _tokens.Count ? _tokens[_position].ToLowerInvariant() : null;
        }

        private Query ParseOr()
        {
            Query query = ParseAnd();
            while (Peek() == "or")
            {
                _position++;
                query = new BooleanQuery("or", query, ParseAnd());
            }
            return query;
        }

        private Query ParseAnd()
        {
            Query query = ParsePrimary();
            while (Peek() == "and" || Peek() == "not")
            {
                if (Peek() == "and")
                {
                    _position++;
                }
                if (Peek() == "not")
                {
                    _position++;
                    query = new BooleanQuery("not", query, ParsePrimary());
                }
                else
                {
                    query = new BooleanQuery("and", query, ParsePrimary());
                }
            }
            return query;
        }

        private Query ParsePrimary()
        {
            string token = Peek();
            if (token == "(")
            {
                _position++;
                Query query = ParseOr();
                if (Peek() != ")")
                {
                    throw Error();
                }
                _position++;
                return query;
            }
            if (IsFieldName())
            {
                string field = _tokens[_position];
                _position += 2;
                return new PhraseQuery(field, ParsePhrase());
            }
            return new PhraseQuery(null, ParsePhrase());
        }

        private List<string> ParsePhrase()
        {
            List<string> words = new List<string>();
            string token = Peek();
            if (token != null && token.StartsWith("\""))
            {
                if (token.Length < 2 || !token.EndsWith("\""))
                {
                    throw Error();
                }
                _position++;
                words.AddRange(Words(token));
            }
            else
            {
                while (IsWord(Peek()) && !(words.Count > 0 && IsFieldName()))
                {
                    words.AddRange(Words(Peek()));
                    _position++;
                }
            }
            if (words.Count == 0)
            {
                throw Error();
            }
            return words;
        }

        /// <summary>Whether the next token is a field name: a word followed by "contains".</summary>
        private bool IsFieldName()
        {
            return IsWord(Peek()) && _position + 1 < _tokens.Count && _tokens[_position + 1].ToLowerInvariant() == "contains";
        }

        private static List<string> Words(string token)
        {
            List<string> words = new List<string>(Index.Tokenize(token.Replace("*", "_star_").Replace("?", "_any_")));
            return words.ConvertAll(w => w.Replace("_star_", "*").Replace("_any_", "?"));
        }

        private static bool IsWord(string token)
        {
            return token != null && token != "(" && token != ")" && token != "and" && token != "or" && token != "not" && token != "contains" && !token.StartsWith("\"");
        }
    }
}
