// Stand-in for the game's platform service (achievements): each call writes to the stand-in's own
// account record.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FriendlyFoe.Platform
{
    public static class PlatformManager
    {
        public static readonly Dictionary<string, object> Record = new Dictionary<string, object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnlockAchievement(string achievement) => Record[achievement] = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProgressAchievement(string achievement, int progress) => Record[achievement] = progress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearAchievementsProgress() => Record.Clear();
    }
}
