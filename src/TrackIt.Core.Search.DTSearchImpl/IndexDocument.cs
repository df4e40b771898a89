namespace TrackIt.Core.Search.DTSearchImpl
{

    /// <summary>
    /// Representation of an index document i.e. the unique record index name and field values
    /// for a given record in the index.
    /// </summary>
    public class IndexDocument
    {
        /// <summary>
        /// Set only in the constructor; instances never change afterwards.
        /// </summary>
        private string _name;
        private string _fields;

        /// <summary>
        /// Both values are stored as given, without checks, so either may be null or empty.
        /// </summary>
        public IndexDocument(string name, string fields)
        {
            _name = name;
            _fields = fields;
        }

        #region Properties
        public string Name
        {
            get { return _name; }
        }

        public string Fields
        {
            get { return _fields; }
        }
        #endregion Properties
    }
}
