/*
 * Keeps the player's remapped controls in a local preference file: the player's controller maps,
 * one per controller type and map category, as JSON. AppManager pre-reads the file into FileUtils'
 * cache at start-up, so the input layer finds it there; saving writes it through FileUtils and
 * keeps the saved maps of controller types that are not connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rewired;
using UnityEngine;

namespace QuataNia.Core
{
    public static class PlayerControlMappingStore
    {
        private const string PREF_FILE = "controllerprefs.json";

        [Serializable]
        private class SavedMaps
        {
            public List<ControllerMap> maps = new List<ControllerMap>();
        }

        public static string GetPrefDataFile()
        {
            return Path.Combine(Application.persistentDataPath, PREF_FILE);
        }

        private static SavedMaps Read()
        {
            var promise = FileUtils.LoadFileDataLocal(GetPrefDataFile());
            promise.Wait();
            return promise.IsSuccess ? JsonUtility.FromJson<SavedMaps>(Encoding.UTF8.GetString(promise.Data)) : null;
        }

        /// <summary>Puts the saved maps on the player's controllers (of one type, if given).</summary>
        public static void Load(Player player, ControllerType? only = null)
        {
            var saved = player != null ? Read() : null;
            if (saved == null) return;
            foreach (var map in saved.maps.Where(m => only == null || m.controllerType == only))
                foreach (var controller in player.controllers.Controllers.Where(c => c.type == map.controllerType).ToArray())
                    player.controllers.maps.AddMap(controller, map);
        }

        public static void Save(Player player)
        {
            var saved = Read() ?? new SavedMaps();
            var controllers = player.controllers.Controllers.GroupBy(c => c.type).Select(g => g.First()).ToList();
            saved.maps.RemoveAll(m => controllers.Any(c => c.type == m.controllerType));
            saved.maps.AddRange(controllers.SelectMany(c => player.controllers.maps.GetMaps(c)));
            FileUtils.WriteFileDataLocalAsync(GetPrefDataFile(), Encoding.UTF8.GetBytes(JsonUtility.ToJson(saved)));
        }
    }
}
