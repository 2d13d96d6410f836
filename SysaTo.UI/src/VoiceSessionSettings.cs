/*
 * Holds the registry location, default and 1–60 second range of the auto-close delay, and turns
 * user text into a value to store.
 */
using System;

namespace SysaTo.UI
{
    internal static class VoiceSessionSettings
    {
        public const string AppRegistryPath = @"Software\SysaTo";
        public const string AutoCloseDelayRegistryValueName = "AutoCloseDelaySeconds";
        public const int DefaultAutoCloseDelaySeconds = 6;
        public const int MinAutoCloseDelaySeconds = 1;
        public const int MaxAutoCloseDelaySeconds = 60;

        public static int ClampAutoCloseDelaySeconds(int seconds)
        {
            return Math.Clamp(seconds, MinAutoCloseDelaySeconds, MaxAutoCloseDelaySeconds);
        }

        /// <summary>
        /// Null or unparseable text gives the default 6; numbers are clamped, so 0 becomes 1 and
        /// 120 becomes 60.
        /// </summary>
        public static int ParseAutoCloseDelaySeconds(string? value)
        {
            return int.TryParse(value, out var seconds)
                ? ClampAutoCloseDelaySeconds(seconds)
                : DefaultAutoCloseDelaySeconds;
        }
    }
}
