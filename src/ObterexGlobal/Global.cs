using System;

namespace ObterexGlobal {
    public enum LogLevel {
        CRITICAL = 100
    }
    /// <summary>
    /// Helpers shared by the app and the libraries: the profile folder and the US Eastern time.
    /// </summary>
    public static class Global {
        /// <summary>
        /// The folder that holds config.xml and the logs folder: the program's own folder, which
        /// ends with a directory separator, since callers append names straight to it.
        /// </summary>
        public static string GetMTProfileFolder() {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
        public static DateTime GetEstTime() {
            DateTime utcTime = DateTime.UtcNow;
            // The Windows zone id also covers daylight saving time.
            TimeZoneInfo estTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(utcTime, estTimeZone);
        }
    }
}
