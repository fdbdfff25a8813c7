/*
 * Holds one process-wide hour offset, zero until set, which ResponseValueParser.GetDateTime adds
 * to every parsed timestamp before marking it UTC.
 */
namespace ZalreNix
{
    public static class ResponseParserParams
    {
        private static int _differenceFromHostToUtc;
        public static void SetDifferenceFromHostToUTC(int difference)
        {
            _differenceFromHostToUtc = difference;
        }
        public static int GetDifferenceFromHostToUTC()
        {
            return _differenceFromHostToUtc;
        }
    }
}
