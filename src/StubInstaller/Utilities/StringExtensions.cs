namespace StubInstaller.Utilities
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string is not null, empty or white space.
        /// </summary>
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
