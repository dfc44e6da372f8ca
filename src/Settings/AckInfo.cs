namespace Solvodex.Settings
{
    /// <summary>
    /// A decoded gateway answer: its correlation ID, function and qualifier, errors, and what the
    /// check of the office's signature found.
    /// </summary>
    public class AckInfo
    {
        public string ID { get; set; }
        public string internalID { get; set; }
        public string errTxt { get; set; }
        public string function { get; set; }
        public string qualifier { get; set; }
        public string Class { get; set; }
        public string VS { get; set; }
        public string status { get; set; }
        public bool sigValid { get; set; }
        public string sigDate { get; set; }
        public string sigTime { get; set; }
    }
}
