// Stand-in for the game's launch under BepInEx: makes the main menu scene, loads the plug-ins from
// BepInEx/plugins beside Game.exe, runs frames until Application.Quit, then destroys everything.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Photon.Pun;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        SetUp();
        string plugins = Path.Combine(Paths.BepInExRootPath, "plugins");
        foreach (string file in Directory.Exists(plugins) ? Directory.GetFiles(plugins, "*.dll") : new string[0])
        {
            foreach (Type type in Assembly.LoadFrom(file).GetTypes())
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false)) AddPlugin(type);
            }
        }
        int code = RunFrames(int.MaxValue) ?? 0;
        ShutDown();
        return code;
    }

    // A fresh state: no objects, the window at 1280x720 windowed, not offline, no room, no quit asked.
    public static void SetUp()
    {
        ShutDown();
        Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
        PhotonNetwork.Reset();
        Application.QuitCode = null;
        GameObject managers = new GameObject("Managers");
        foreach (Type type in new[] { typeof(GameManager), typeof(NetworkConnectionHandler), typeof(PlayerManager),
                     typeof(PlayerAssigner), typeof(MapManager), typeof(CardChoice), typeof(UIHandler) })
            managers.AddComponent(type);
        GameObject menu = new GameObject("Menu");
        MainMenuHandler handler = menu.AddComponent<MainMenuHandler>();
        menu.AddComponent<LoadingScreen>();
        menu.AddComponent<ListMenu>();
        handler.armsRace = new GameObject("GM_ArmsRace", null, false);
        handler.armsRace.AddComponent<GM_ArmsRace>();
        handler.sandbox = new GameObject("GM_Test", null, false);
        handler.sandbox.AddComponent<GM_Test>();
    }

    private static GameObject _manager;

    // Every plug-in goes on one manager GameObject, as BepInEx does.
    public static BaseUnityPlugin AddPlugin(Type type)
    {
        if (_manager == null) _manager = new GameObject("BepInEx_Manager");
        return (BaseUnityPlugin)_manager.AddComponent(type);
    }

    // Runs up to count frames, about 60 a second, and returns the exit code once one is asked for.
    public static int? RunFrames(int count)
    {
        for (int i = 0; i < count && Application.QuitCode == null; i++)
        {
            foreach (MonoBehaviour behaviour in GameObject.Live<MonoBehaviour>())
                if (behaviour.isActiveAndEnabled) behaviour.Frame();
            Thread.Sleep(16);
        }
        return Application.QuitCode;
    }

    // The plug-ins, made last, are destroyed first, while the game they patch still stands.
    public static void ShutDown()
    {
        foreach (GameObject gameObject in GameObject.All.Where(o => o.transform.parent == null).Reverse().ToList())
            UnityEngine.Object.Destroy(gameObject);
    }
}
