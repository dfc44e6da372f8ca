/*
 * Declares the four event-handler delegate types that channels use to publish raw submission data,
 * decoded responses, created submission records and status changes.
 */
using Solvodex.DAL;
using Solvodex.Settings;

namespace Solvodex.Channels
{
    public delegate void SubmissionDataEventHandler(object sender, SubmissionDataEventArgs e);
    public delegate void SubmissionResponseEventHandler(object sender, SubmissionDataEventArgs e);
    public delegate void SubmissionCreatedEventHandler(object sender, SubmissionCreatedEventArgs e);
    public delegate void SubmissionStatusEventHandler(object sender, SubmissionStatusEventArgs e);
}
