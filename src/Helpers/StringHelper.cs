/*
 * Returns true only for a non-null string with at least one non-whitespace character. Null, empty
 * and all-space strings give false.
 */
namespace Core.Helpers
{
    public static class StringHelper
    {
        public static bool StringContainsText(string str)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrWhiteSpace(str))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
