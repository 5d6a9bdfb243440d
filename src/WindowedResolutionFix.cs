/*
 * Keeps a windowed game smaller than the display. Harmony prefixes on both Screen.SetResolution
 * overloads pass the width and height of windowed requests through Fit, and a component added to
 * the host checks the live window each frame and applies a fitted size. Fit picks the largest-area
 * mode in Screen.resolutions that is below the display in both dimensions, and returns whether it
 * changed anything, so Update only calls SetResolution when there is something to change.
 * WindowedResolutionSmoke asks for a display-sized window, then a display-sized fullscreen, a
 * frame apart; it traces the results and quits with 0 or 2.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace RoundsBugfixes.Plugin
{
    internal sealed class WindowedResolutionFix : MonoBehaviour
    {
        internal static void Install(Harmony harmony, GameObject host)
        {
            harmony.Patch(AccessTools.Method(typeof(Screen), nameof(Screen.SetResolution),
                    new[] { typeof(int), typeof(int), typeof(FullScreenMode) }),
                prefix: new HarmonyMethod(typeof(WindowedResolutionFix), nameof(FitWindowedMode)));
            harmony.Patch(AccessTools.Method(typeof(Screen), nameof(Screen.SetResolution),
                    new[] { typeof(int), typeof(int), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(WindowedResolutionFix), nameof(FitWindowedFlag)));
            host.AddComponent<WindowedResolutionFix>();
        }

        /// <summary>
        /// __0 and __1 are taken by reference, so Fit's writes become the width and height the
        /// original SetResolution receives; every fullscreen mode passes through unchanged.
        /// </summary>
        private static void FitWindowedMode(ref int __0, ref int __1, FullScreenMode __2)
        {
            if (__2 == FullScreenMode.Windowed)
            {
                Fit(ref __0, ref __1);
            }
        }

        /// <summary>
        /// In this overload the third argument is the fullscreen flag, so only false is fitted.
        /// </summary>
        private static void FitWindowedFlag(ref int __0, ref int __1, bool __2)
        {
            if (!__2)
            {
                Fit(ref __0, ref __1);
            }
        }

        private static bool Fit(ref int width, ref int height)
        {
            // A window as large as the display puts its title bar and borders off screen, so it
            // becomes the largest resolution smaller than the display in both dimensions. Where
            // none is smaller, the request stands.
            Resolution display = Screen.currentResolution;
            // With a 1920x1080 display, 1280x720 returns here unchanged, while 1920x1080 or
            // 2000x900 goes on, since one side reaching the display is enough.
            if (width < display.width && height < display.height)
            {
                return false;
            }
            Resolution? best = null;
            foreach (Resolution resolution in Screen.resolutions)
            {
                // Under a 1920x1080 display, 1680x1050 (1,764,000 pixels) beats 1600x900
                // (1,440,000); on equal area the mode found first stays.
                if (resolution.width < display.width && resolution.height < display.height &&
                    (best == null || resolution.width * resolution.height > best.Value.width * best.Value.height))
                {
                    best = resolution;
                }
            }
            if (best == null)
            {
                return false;
            }
            width = best.Value.width;
            height = best.Value.height;
            return true;
        }

        private void Update()
        {
            // A window restored at launch, or set before the plug-in loaded, did not pass the
            // prefixes. Where nothing fits, Fit leaves it and no call is made.
            int width = Screen.width;
            int height = Screen.height;
            // Once the window is fitted, both sides are below the display and Fit returns false,
            // so the next frames make no call.
            if (Screen.fullScreenMode == FullScreenMode.Windowed && Fit(ref width, ref height))
            {
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
            }
        }
    }

    internal static class WindowedResolutionSmoke
    {
        internal static IEnumerator Run(Plugin plugin)
        {
            Resolution display = Screen.currentResolution;
            Screen.SetResolution(display.width, display.height, FullScreenMode.Windowed);
            yield return null;
            string window = Screen.width + "x" + Screen.height;
            // This is the same strict test that Fit applies to both sides.
            bool fitted = !Screen.fullScreen && Screen.width < display.width && Screen.height < display.height;
            // A fullscreen request at the display's size must be left as asked.
            Screen.SetResolution(display.width, display.height, FullScreenMode.FullScreenWindow);
            yield return null;
            bool fullscreenKept = Screen.fullScreen && Screen.width == display.width && Screen.height == display.height;
            string detail = "window=" + window + ";fullscreen=" + Screen.width + "x" + Screen.height +
                            ";display=" + display.width + "x" + display.height;
            if (!fitted || !fullscreenKept)
            {
                plugin.WriteTrace("window_smoke_failed", detail);
                Application.Quit(2);
                yield break;
            }
            plugin.WriteTrace("window_smoke_complete", detail);
            Application.Quit(0);
        }
    }
}
