// Does BepInEx's part: loads the plug-in as its loader does, then runs frames until Enter is
// pressed or standard input closes, and unloads it.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Alvelia.Plugin>();

var stop = false;
new Thread(() =>
{
    System.Console.ReadLine();
    Volatile.Write(ref stop, true);
}) { IsBackground = true }.Start();

while (!Volatile.Read(ref stop))
{
    Frames.Run(1f / 60f);
    Thread.Sleep(16);
}
UnityEngine.Object.Destroy(manager);
