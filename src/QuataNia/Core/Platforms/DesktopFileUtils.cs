/*
 * IFileUtils for desktop players: plain files at the paths the callers give, with missing folders
 * made on write. Local and roaming files are the same on the desktop.
 */
using System;
using System.IO;
using UnityEngine;

namespace QuataNia.Core.Platforms
{
    public class DesktopFileUtils : IFileUtils
    {
        public bool HasFile(string filePath) => File.Exists(filePath);

        /// <summary>
        /// Only a missing file is skipped here; any other delete failure, such as a locked file or
        /// a bad path, is not caught, unlike in the write and read methods.
        /// </summary>
        public void RemoveFile(string filePath)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Paths are deleted in array order, and a delete that throws stops the loop, so the paths
        /// after it stay on disk.
        /// </summary>
        public void RemoveFiles(string[] filePaths)
        {
            foreach (var path in filePaths)
                RemoveFile(path);
        }

        public bool WriteFileData(string filePath, byte[] data)
        {
            try
            {
                var folder = Path.GetDirectoryName(filePath);
                // GetDirectoryName gives an empty string for a bare name such as "save.dat", and
                // CreateDirectory would throw on that, so bare names skip it and land in the
                // working folder.
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                // The bytes go to a sibling file with a fresh unique name first and are then moved
                // over the target with overwrite on, so a write that fails part-way never leaves
                // the target half-written.
                var temp = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, data);
                File.Move(temp, filePath, true);
                return true;
            }
            catch (Exception e)
            {
                // Every failure, from folder creation through the move, comes back as false plus a
                // log line, not as an exception.
                Debug.LogErrorFormat("Failed to write {0}: {1}", filePath, e.Message);
                return false;
            }
        }

        public bool LoadFileData(string filePath, out byte[] result)
        {
            result = null;
            try
            {
                // A missing file gives false with no log line, while a read that throws logs; in
                // both cases result stays null.
                if (!File.Exists(filePath))
                    return false;
                result = File.ReadAllBytes(filePath);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogErrorFormat("Failed to read {0}: {1}", filePath, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Each local method forwards its arguments unchanged, so a file written through either
        /// form is found, read or removed through the other.
        /// </summary>
        public bool HasFileLocal(string filePath) => HasFile(filePath);
        public void RemoveFileLocal(string filePath) => RemoveFile(filePath);
        public bool WriteFileDataLocal(string filePath, byte[] data) => WriteFileData(filePath, data);
        public bool LoadFileDataLocal(string filePath, out byte[] data) => LoadFileData(filePath, out data);
    }
}
