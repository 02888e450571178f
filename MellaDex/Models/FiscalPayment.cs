/*
 * One receipt payment: a type, cash by default, and its amount.
 */
namespace MellaDex.Models;

public class FiscalPayment
{
    public string Type { get; set; } = "cash";
    public decimal Amount { get; set; }
}
