using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using VellaTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a fresh world through the host loop; the plugin is loaded once per process,
/// with the progression stand-in beside it, in a new folder that is removed when the process ends.
/// Output is captured per test; a .cfg changed by the test or by the plugin is put back at the end.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "portal-network-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string ConfigFile = Path.Combine(Folder, "BepInEx", "config", PortalNetworkPlugin.Guid + ".cfg");
    protected static readonly string LoadLog;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = System.Console.Out;
    private readonly string _originalConfig = File.ReadAllText(ConfigFile);

    static WorldTest()
    {
        StringWriter load = new();
        TextWriter console = System.Console.Out;
        System.Console.SetOut(load);
        GameHost.Start(Options(), typeof(PortalNetworkPlugin));
        System.Console.SetOut(console);
        LoadLog = load.ToString();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
        };
    }

    /// <summary>
    /// The example's world, under the name given: the world's name keys the saved list order.
    /// </summary>
    private static HostOptions Options(string world = "world")
    {
        string file = Path.Combine(Folder, world + ".txt");
        Directory.CreateDirectory(Folder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "world.txt"), file, true);
        return new() { World = file, Folder = Folder, Progression = true };
    }

    protected WorldTest()
    {
        System.Console.SetOut(_log);
    }

    /// <summary>
    /// A host world by default; the portal network is usable once the player has been in it 5 s.
    /// </summary>
    protected void Start(int serverPort = 0, string? connect = null, bool settle = true, string language = "English",
        string world = "world")
    {
        HostOptions options = Options(world);
        options.ServerPort = serverPort;
        options.Connect = connect;
        options.Language = language;
        GameHost.Start(options);
        if (settle) Wait(6f);
    }

    protected static void Wait(float seconds) => GameHost.Advance(seconds);

    protected static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    protected static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    protected string Log => _log.ToString();

    protected string Run(params string[] commands)
    {
        int start = _log.GetStringBuilder().Length;
        foreach (string command in commands) GameHost.Run(command);
        return _log.ToString().Substring(start);
    }

    protected static Player Player => Player.m_localPlayer;

    protected static Vector3 PortalPosition(string name) =>
        ZDOMan.instance.GetPortalList().First(zdo => zdo.GetString(ZDOVars.s_tag) == name).GetPosition();

    /// <summary>
    /// Clicks the pin of the named portal on the large map.
    /// </summary>
    protected void ClickPin(string name)
    {
        Minimap.PinData pin = Minimap.instance.Pins.First(p => p.m_name == name);
        Vector2 screen = Minimap.instance.WorldToScreenPoint(pin.m_pos);
        GameHost.Click(screen.x, screen.y);
    }

    /// <summary>
    /// Edits the .cfg as a user would; the server reloads it within a second.
    /// </summary>
    protected void SetSetting(string key, string value)
    {
        string text = Regex.Replace(File.ReadAllText(ConfigFile), "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline);
        File.WriteAllText(ConfigFile, text);
    }

    public void Dispose()
    {
        WorldAdvancementProgression.Patch_TeleportWorld_Teleport.Allowed = true;
        if (File.ReadAllText(ConfigFile) != _originalConfig)
        {
            GameHost.Start(Options());
            File.WriteAllText(ConfigFile, _originalConfig);
            Wait(1.5f);
        }
        System.Console.SetOut(_console);
    }
}
