namespace Calrator.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Cuts a string to at most maxLength characters and marks the cut with "…"; null or
        /// shorter strings come back unchanged.
        /// </summary>
        public static string Truncate(this string s, int maxLength)
            => string.IsNullOrEmpty(s) || s.Length <= maxLength ? s : s.Substring(0, maxLength) + "…";
    }
}
