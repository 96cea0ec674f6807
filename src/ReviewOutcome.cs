/*
 * Review result values; Pending is first, so it is the default.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using OutNet.UI;

public enum ReviewOutcome
{
    Pending,
    Sent,
    Skipped,
    Processed,
    Later,
    QueueSkipped,
}
