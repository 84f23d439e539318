namespace Dalnerex.Helpers
{
    public static class SizeSuffixHelper
    {
        private static readonly string[] SizeSuffixes = ["bytes", "KB", "MB", "GB", "TB"];

        /// <summary>
        /// Shows a byte count in the largest unit that keeps it at 1 or more, e.g. 1536 gives
        /// "1.5 KB".
        /// </summary>
        public static string SizeSuffix(this long value)
        {
            decimal size = value;
            var unit = 0;
            while (Math.Abs(size) >= 1024 && unit < SizeSuffixes.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return $"{size:0.#} {SizeSuffixes[unit]}";
        }
    }
}
