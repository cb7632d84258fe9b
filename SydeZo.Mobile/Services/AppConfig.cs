/*
 * Frame pacing intervals in milliseconds, split by frame loop and by whether any viewers are
 * connected.
 */
namespace SydeZo.Mobile.Services
{
    static class AppConfig
    {
        public static readonly int HFrameIntervalActive = 15_000; // 15 secs
        public static readonly int LFrameIntervalActive = 1_000; // 1 sec
        public static readonly int HFrameIntervalIdle = 900_000; // 15 mins
        public static readonly int LFrameIntervalIdle = 300_000; // 5 mins
    }
}
