// Stand-in for Steamworks' user stats: each call writes to the stand-in's own account record.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public static class SteamUserStats
    {
        public static readonly Dictionary<string, object> Record = new Dictionary<string, object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetAchievement(string name) => Set(name, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ClearAchievement(string name) => Record.Remove(name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IndicateAchievementProgress(string name, uint current, uint max) => Set(name, current + "/" + max);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetStat(string name, int data) => Set(name, data);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool UpdateAvgRateStat(string name, float countThisSession, double sessionLength) =>
            Set(name, countThisSession / sessionLength);

        /// <summary>
        /// achievementsToo is ignored: achievements are always cleared with the stats, where Steam
        /// keeps them when it is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ResetAllStats(bool achievementsToo)
        {
            Record.Clear();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StoreStats() => Set("stored", true);

        private static bool Set(string name, object value)
        {
            Record[name] = value;
            return true;
        }
    }
}
