using PixBatch.Contracts.Models;

namespace PixBatch.App;

public enum ItemStatus
{
    Loading,
    Ready,
    Scheduled,
    Converting,
    Converted,
    Skipped,
    Error,
    Canceled
}
