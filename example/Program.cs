// The start: does what Unity and the game's scene do. `dotnet run --project example` opens the arena
// and starts the server and the local client; `-- test` opens the match simulator scene instead.
// Then one command a line is read until the input ends (see README.md).
using System;
using UnityEngine;

if (args.Length > 0 && args[0] == "test") ArenaScene.StartMatchSimulator();
else ArenaScene.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        ArenaScene.Command(line);
    }
    catch (Exception e)
    {
        Debug.LogError($"{line}: {e.Message}");
    }
}
