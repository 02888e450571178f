/*
 * One receipt line: quantity defaults to 1, tax group to "B", and the discount is optional.
 */
namespace MellaDex.Models;

public class FiscalReceiptItem
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal Quantity { get; set; } = 1;
    public string TaxGroup { get; set; } = "B";
    public decimal? Discount { get; set; }
}
