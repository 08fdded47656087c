// Test-only plugin: another plugin's panel in CalnoLio's host menu, reached the way such a plugin would (soft dependency, reflection).
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// With only a soft dependency the probe loads even without CalnoLio; Start checks for it.
/// </summary>
[BepInPlugin("tests.hostpanelprobe", "Host panel probe", "1.0.0")]
[BepInDependency("melreren.calnolio", BepInDependency.DependencyFlags.SoftDependency)]
public class HostPanelProbe : BaseUnityPlugin
{
    /// <summary>
    /// CalnoLio's plugin instance, reached only by reflection; it stays null when CalnoLio is
    /// absent, which keeps Update idle.
    /// </summary>
    object host;
    /// <summary>
    /// The same delegate is kept so that unregistering passes the instance that was registered.
    /// </summary>
    Action draw;

    void Start()
    {
        if (!Chainloader.PluginInfos.TryGetValue("melreren.calnolio", out PluginInfo info) || info.Instance == null) { Logger.LogInfo("CalnoLio not loaded: no host panel."); return; }
        host = info.Instance;
        // A static field, hence the null target; the cast throws unless it holds an int.
        int version = (int)host.GetType().GetField("HostPanelApiVersion").GetValue(null);
        draw = Draw;
        // Registers this panel, then a second empty one, and logs what both calls returned.
        Logger.LogInfo("Host panel API " + version + ": registered " + Call("RegisterHostPanel", draw) + ", again with another panel " + Call("RegisterHostPanel", (Action)(() => { })));
    }

    void Update()
    {
        // F6 toggles CalnoLio's host menu and logs whether it is now open.
        if (host != null && Input.GetKeyDown(KeyCode.F6)) { Call("ToggleHostMenu"); Logger.LogInfo("ToggleHostMenu called; HostMenuOpen=" + Get("HostMenuOpen")); }
    }

    void Draw()
    {
        GUILayout.Label("Панель пробы " + Get("HostPanelWidth") + "×" + Get("HostPanelHeight") + ", меню открыто: " + Get("HostMenuOpen"));
        if (GUILayout.Button("Проба: убрать панель")) Call("UnregisterHostPanel", draw);
    }

    /// <summary>
    /// Only public instance members are looked up, by name alone.
    /// </summary>
    object Call(string method, params object[] args) => host.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance).Invoke(host, args);
    object Get(string property) => host.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance).GetValue(host, null);
}
