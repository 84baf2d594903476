using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Assets.Scripts.Network;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The example's arena scene, driven by typed commands, with what it logs.</summary>
public sealed class Session
{
    readonly StringWriter _log = new();

    public Session(params string[] commands)
    {
        Console.SetOut(_log);
        Manager = ArenaScene.Start();
        Do(commands);
    }

    public NetworkManagerCustom Manager { get; }
    public string Log => _log.ToString();
    public Match Match => Manager.matches.dictionary.Values.Single();
    public Player Local => Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Single(p => p.isOwned);
    public Player Remote => Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Single(p => !p.isOwned);

    /// <summary>Clicks the screen point over x, z from the local character (screen x, y are world x, z from the camera).</summary>
    public string ClickToward(float x, float z)
    {
        var aim = Local.transform.position + new Vector3(x, 0, z) - Camera.main.transform.position;
        return Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", aim.x, aim.z));
    }

    /// <summary>Runs the commands and returns what they logged.</summary>
    public string Do(params string[] commands)
    {
        int start = _log.GetStringBuilder().Length;
        foreach (var command in commands) ArenaScene.Command(command);
        return _log.ToString()[start..];
    }
}
