/*
 * Converts between DateTime and whole seconds since 1970-01-01 UTC. GetUnixTime converts to UTC
 * first, Now subtracts the epoch from the UTC clock reading, and the FromUnixTime overloads add
 * 32400 seconds and mark the result as local (Japan) time, so GetUnixTime and ToLocalTime take it
 * back unshifted there. The string overload throws on text that is not an integer.
 */
using System;

namespace PpcCtrls
{
    public static class UnixTime
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly int JstOffSec = 32400;     // 9 * 3600;
        public static System.DateTime FromUnixTime(int unixTime)
        {
            return DateTime.SpecifyKind(UnixEpoch.AddSeconds(unixTime + JstOffSec), DateTimeKind.Local);
        }
        public static System.DateTime FromUnixTime(string strTime)
        {
            int unixTime = int.Parse(strTime);
            return DateTime.SpecifyKind(UnixEpoch.AddSeconds(unixTime + JstOffSec), DateTimeKind.Local);
        }
        public static int GetUnixTime(System.DateTime Time)
        {
            Time = Time.ToUniversalTime();
            return (int)((Time - UnixEpoch).TotalSeconds);
        }
        public static int Now()
        {
            return (int)(System.DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }
    }
}
