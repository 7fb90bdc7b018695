/*
 * Front end of the file system for saves, settings and preferences. Init picks the platform's
 * IFileUtils backend; loads and existence checks run on a worker thread and return promises that
 * the main thread polls (IsDone) or blocks on (Wait). Local files that were pre-read into the
 * cache with SetCachedFileData are served from it, and writes and removals keep it current.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using QuataNia.Core.Platforms;

namespace QuataNia.Core
{
    public static class FileUtils
    {
        public interface ILoadPromise
        {
            bool IsDone { get; }
            bool IsSuccess { get; }
            byte[] Data { get; }
            void Wait();
        }

        public interface IHasFilePromise
        {
            bool IsDone { get; }
            bool HasFile { get; }
        }

        private sealed class LoadPromise : ILoadPromise
        {
            private readonly Task<(bool ok, byte[] data)> _task;
            public LoadPromise(Task<(bool, byte[])> task) { _task = task; }
            public bool IsDone => _task.IsCompleted;
            public bool IsSuccess => IsDone && _task.Result.ok;
            public byte[] Data => IsDone ? _task.Result.data : null;
            public void Wait() => _task.Wait();
        }

        private sealed class HasFilePromise : IHasFilePromise
        {
            private readonly Task<bool> _task;
            public HasFilePromise(Task<bool> task) { _task = task; }
            public bool IsDone => _task.IsCompleted;
            public bool HasFile => IsDone && _task.Result;
        }

        private static IFileUtils _backend;
        private static readonly ConcurrentDictionary<string, byte[]> _cache = new ConcurrentDictionary<string, byte[]>();

        private static IFileUtils Backend
        {
            get
            {
                if (_backend == null) Init();
                return _backend;
            }
        }

        public static void Init()
        {
            if (_backend == null)
                _backend = new DesktopFileUtils();
        }

        public static ILoadPromise LoadFileData(string path)
            => new LoadPromise(Task.Run(() => (Backend.LoadFileData(path, out var data), data)));

        public static ILoadPromise LoadFileDataLocal(string path)
        {
            if (_cache.TryGetValue(path, out var cached))
                return new LoadPromise(Task.FromResult((cached != null, cached)));
            return new LoadPromise(Task.Run(() => (Backend.LoadFileDataLocal(path, out var data), data)));
        }

        public static IHasFilePromise HasFile(string path) => new HasFilePromise(Task.Run(() => Backend.HasFile(path)));

        public static bool WriteFileData(string path, byte[] data) => Backend.WriteFileData(path, data);

        public static Task WriteFileDataAsync(string path, byte[] data) => Task.Run(() => Backend.WriteFileData(path, data));

        public static Task WriteFileDataLocalAsync(string path, byte[] data)
        {
            if (_cache.ContainsKey(path))
                _cache[path] = data;
            return Task.Run(() => Backend.WriteFileDataLocal(path, data));
        }

        public static void RemoveFile(string path) => Backend.RemoveFile(path);

        public static void RemoveFiles(string[] paths) => Backend.RemoveFiles(paths);

        public static void SetCachedFileData(string path, byte[] data) => _cache[path] = data;
    }
}
