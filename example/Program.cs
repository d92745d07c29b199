using System;
using BepInEx.Logging;
using UnityEngine;

namespace Example;

/// <summary>Loads the plugin into a stand-in world hosted on this machine, runs a few seconds and prints the log.</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Unity's -batchmode argument is how a dedicated server is started.
        Application.isBatchMode = Array.IndexOf(args, "-batchmode") >= 0;
        Host.LoadPlugin();
        Host.NewWorld(true, 42L);
        Host.Run(3f);
        foreach (string line in ManualLogSource.Lines)
        {
            System.Console.WriteLine(line);
        }
    }
}
