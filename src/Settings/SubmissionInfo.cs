namespace Solvodex.Settings
{
    /// <summary>
    /// What a poll or dispose needs of a submission made earlier: the gateway's correlation ID,
    /// the internal ID, the VS and the transaction class.
    /// </summary>
    public class SubmissionInfo
    {
        public string ID { get; set; }
        public string internalID { get; set; }
        public string VS { get; set; }
        public string ClassName { get; set; }
    }
}
