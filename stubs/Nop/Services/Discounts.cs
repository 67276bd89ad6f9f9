// Stand-in for nopCommerce (not its source): discount type of the totals' applied-discount lists (Nop.Services.Discounts).
namespace Nop.Services.Discounts;

/// <summary>A discount applied to a cart. The stand-in store defines no discounts, so the totals' lists of applied discounts stay empty.</summary>
public class Discount
{
}
