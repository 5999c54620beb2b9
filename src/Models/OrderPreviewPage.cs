/*
 * Groups the side images of one preview page with its print count and display captions.
 */
namespace CloudLabelPrinter.App.Models;

public sealed class OrderPreviewPage
{
    public OrderPreviewPage(int pageNumber, int printCopies, IReadOnlyList<OrderPreviewImage> sides)
    {
        PageNumber = pageNumber;
        // Zero or negative counts become 1, so PrintCopies is never below 1.
        PrintCopies = Math.Max(1, printCopies);
        Sides = sides;
    }

    public int PageNumber { get; }
    public int PrintCopies { get; }
    public IReadOnlyList<OrderPreviewImage> Sides { get; }
    public string PageTitle => $"第 {PageNumber} 页";
    public string PrintHint => $"打印 {PrintCopies} 张";
    /// <summary>
    /// True only when the side keys include exactly "front" and "back"; the comparison is
    /// case-sensitive.
    /// </summary>
    public bool HasBothSides => Sides.Any(side => side.SideKey == "front") && Sides.Any(side => side.SideKey == "back");
}
