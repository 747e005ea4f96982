// Test helper: plays the host's part as example/ does -- loads UUVR and SBGVR through the chainloader once per
// process, then each test starts from a fresh scene, default settings and VR stopped, and runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SBGVR.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection { }

    internal static class Host
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sbgvr-tests-" + Environment.ProcessId);
        internal static readonly List<string> Log = new List<string>();
        internal static Plugin Plugin;
        internal static InputDevice Headset;
        internal static XRDisplaySubsystem Display;
        internal static Camera Camera;
        internal static string[] LoadLog;

        /// <summary>Loads the plugins on first use, then resets the world: VR stopped, settings at their
        /// defaults, a new scene with a main camera, the log emptied.</summary>
        internal static void Start()
        {
            if (Plugin == null)
            {
                if (Directory.Exists(Root)) Directory.Delete(Root, true);
                Paths.GameRootPath = Root;
                BepInEx.Logging.Logger.LineLogged += line => { lock (Log) Log.Add(line.ToString()); };
                Headset = InputDevices.Connect("Test Headset", "Test", InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice);
                Display = new XRDisplaySubsystemDescriptor("Test Display").Create();
                NewScene();
                Chainloader.LoadPlugins(typeof(Uuvr.UuvrPlugin).Assembly, typeof(Plugin).Assembly);
                Plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
                EngineLoop.RunFrames(2);
                LoadLog = Lines();
                return;
            }
            if (Display.running) StopVr();
            foreach (var entry in Plugin.Config) entry.Value.BoxedValue = entry.Value.DefaultValue;
            NewScene();
            EngineLoop.RunFrames(2);
            lock (Log) Log.Clear();
        }

        private static void NewScene()
        {
            SceneManager.LoadScene("Test");
            Camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Camera.transform.position = new Vector3(0f, 1.7f, 0f);
        }

        internal static void StartVr()
        {
            Display.Start();
            EngineLoop.RunFrames(2);
        }

        internal static void StopVr()
        {
            Display.Stop();
            EngineLoop.RunFrames(2);
        }

        internal static string[] Lines()
        {
            lock (Log) return Log.ToArray();
        }
    }
}
