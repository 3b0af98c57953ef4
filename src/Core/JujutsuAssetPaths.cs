/*
 * Where the core looks for files a character ships beside its plug-in: portraits, icons, sounds and
 * models. Each plug-in adds its own folder at startup; the first folder holding the file wins.
 */
using System.Collections.Generic;
using System.IO;

namespace GojoSatoruMod
{
    internal static class JujutsuAssetPaths
    {
        private static readonly List<string> folders = new List<string>();

        internal static void AddPlugin(string directory)
        {
            if (string.IsNullOrEmpty(directory) || folders.Contains(directory)) return;
            folders.Add(directory);
            Plugin.Log?.LogInfo($"assets: folder added path={directory}");
        }

        // The full path of the first existing file, or null: a missing asset is not an error, the
        // callers draw or skip what is not there.
        internal static string Find(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, relativePath);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
