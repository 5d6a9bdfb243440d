// Stand-in for Unity's screen capture: there is no renderer, so a capture is a blank placeholder,
// one transparent pixel.
using System;
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        private const string BlankPng =
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        public static void CaptureScreenshot(string filename, int superSize) =>
            File.WriteAllBytes(filename, Convert.FromBase64String(BlankPng));
    }
}
