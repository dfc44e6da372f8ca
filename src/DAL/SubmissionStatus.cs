/*
 * Lifecycle states a submission moves through: created, sent, finished.
 */
using System.Security.Cryptography.X509Certificates;

namespace Solvodex.DAL
{
    public enum SubmissionStatus { created, sent, finished };
}
