/*
 * Keeps the player's remapped controls in a local preference file. AppManager pre-reads the file
 * into FileUtils' cache at start-up, so the input layer finds it there.
 */
using System.IO;
using UnityEngine;

namespace QuataNia.Core
{
    public static class PlayerControlMappingStore
    {
        private const string PREF_FILE = "controllerprefs.json";

        public static string GetPrefDataFile()
        {
            return Path.Combine(Application.persistentDataPath, PREF_FILE);
        }
    }
}
