/*
 * Submission format chosen when the requested format name is "Plain XML"; Encode hands back the
 * inherited content array as it is, without compression, encryption or signing.
 */
using Logger = BitFactory.Logging.Logger;
using System.Data.OleDb;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.IO.Compression;

using System.Xml.Schema;

namespace Solvodex.Submissions
{
    class POXSubmission : SubmissionBase
    {
        protected override string InternalDisplayName()
        {
            return "Plain XML";
        }

        public override byte[] Encode()
        {
            return this.content;
        }
    }
}
