/*
 * Comparison operators for filters, from smaller than to larger than.
 */
using DrateZa.Helpers;

namespace DrateZa.Pages
{
    public enum FilterOperations
    {
        smaller_than,
        smaller_than_or_equal,
        equal_to,
        larger_than_or_equal,
        larger_than
    }
}
