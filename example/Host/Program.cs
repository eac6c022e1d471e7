// The host example: starts the game as the Unity player would and reads typed commands.
// Usage: dotnet run --project example/Host -- --api http://127.0.0.1:8080/api/series.php
// GAME_DATA_DIR, when set, is the folder behind Application.persistentDataPath.
using System;
using Host;
using UnityEngine;

string api = null;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--api") api = args[i + 1];
}
string dataDir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
if (!string.IsNullOrEmpty(dataDir)) UnityPlayer.DataPath = dataDir;

GameScenes.Register(api);
UnityPlayer.Start(typeof(GameManager).Assembly);
var console = new HostConsole();
while (!UnityPlayer.QuitRequested)
{
    string line = Console.ReadLine();
    if (line == null) break;
    string output = console.Run(line);
    if (output.Length > 0) Console.WriteLine(output);
}
UnityPlayer.Shutdown();
