/*
 * Storage contract for save data. It checks, deletes, writes and reads byte files by path, and a
 * parallel Local set does the same. Writes and loads report success as a bool, and loads return
 * their bytes through out.
 */
namespace QuataNia.Core.Platforms
{
    public interface IFileUtils
    {
        bool HasFile(string filePath);
        void RemoveFile(string filePath);
        void RemoveFiles(string[] filePaths);
        bool WriteFileData(string filePath, byte[] data);
        bool LoadFileData(string filePath, out byte[] result);

        bool HasFileLocal(string filePath);
        void RemoveFileLocal(string filePath);
        bool WriteFileDataLocal(string filePath, byte[] data);
        bool LoadFileDataLocal(string filePath, out byte[] data);
    }
}
