/*
 * Pairs a possibly null stored supplier session with an expired flag.
 */
namespace CloudLabelPrinter.App.Models;

public sealed record SessionLoad(StoredSupplierSession? Session, bool Expired)
{
    public static SessionLoad None { get; } = new(null, false);
}
