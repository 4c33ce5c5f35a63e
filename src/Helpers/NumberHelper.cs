/*
 * Shortens a number to thousands or millions: 12345 becomes 12.3K, 250000 becomes 250K, 15000000
 * becomes 15M and 150000000 becomes 150M. Below 10000, and for any negative value, it returns the
 * whole number with group separators.
 */
namespace Core.Helpers
{
    public static class NumberHelper
    {
        public static string KiloFormat(double value)
        {
            if (value >= 100000000)
            {
                return (value / 1000000D).ToString("#,0M");
            }
            if (value >= 10000000)
            {
                return (value / 1000000D).ToString("0.#") + "M";
            }
            if (value >= 100000)
            {
                return (value / 1000D).ToString("#,0K");
            }
            if (value >= 10000)
            {
                return (value / 1000D).ToString("0.#") + "K";
            }
            return value.ToString("#,0");
        }
    }
}
