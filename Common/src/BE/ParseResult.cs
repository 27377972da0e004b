namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	/// <summary>
	/// Result of Parsing config page
	/// </summary>
	public class ParseResult
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public ParseResult()
        {
            // Starts empty rather than null, so a reader can use the content string without a null
            // check.
            ResponseContent = string.Empty;
            // Null means no binary payload; only the text content applies until bytes are set.
            ResponseBytes = null;
            Type = ContentType.HTML;

        }

        /// <summary>
		/// HTML of page to be displayed
		/// </summary>
		private string _ResponseContent;

		public string ResponseContent
		{
			get { return _ResponseContent; }
			set { _ResponseContent = value; }
		}

        /// <summary>
        /// Array of bytes with an image or some other content
        /// </summary>
        private byte[] _ResponseBytes;

        public byte[] ResponseBytes
        {
            get { return _ResponseBytes; }
            set { _ResponseBytes = value; }
        }


        /// <summary>
        /// Tells which of the two payloads is meant; the constructor sets HTML as the default.
        /// </summary>
        private ContentType _Type;

        public ContentType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
	}
}
