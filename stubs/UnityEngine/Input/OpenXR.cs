// Stand-in for Unity's OpenXR package controller interaction profiles (UnityEngine.XR.OpenXR.Features.Interactions):
// the profiles the OpenXR runtime stand-in offers, each off until enabled.
using System.Collections.Generic;

namespace UnityEngine.XR.OpenXR.Features.Interactions
{
    public static class ControllerProfiles
    {
        private static readonly string[] s_Names =
        {
            "Oculus Touch Controller Profile",
            "Valve Index Controller Profile",
            "HTC Vive Controller Profile",
            "Microsoft Motion Controller Profile",
            "Khronos Simple Controller Profile",
        };

        private static readonly HashSet<string> s_Enabled = new HashSet<string>();

        /// <summary>Enables every controller interaction profile and returns their names.</summary>
        public static string[] Enable()
        {
            s_Enabled.UnionWith(s_Names);
            return (string[])s_Names.Clone();
        }

        /// <summary>Host: whether the named profile has been enabled.</summary>
        public static bool IsEnabled(string profile) => s_Enabled.Contains(profile);
    }
}
