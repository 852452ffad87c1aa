// Stand-in for the controller SDK's file services: the controller's files are the files of the
// folder the stand-in controller was created on. A path in the controller's own form, HOME:/...,
// is taken in that folder's HOME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// Maps controller paths onto files under a local folder, turning a leading HOME: into that
    /// folder's HOME sub-folder, then reads, lists, deletes and writes those files on disk; GetFile
    /// keeps one File object per resolved path, so the ChangedLowPriority event raised by
    /// WriteAllText reaches every holder of that path.
    /// </summary>
    public class FileServices
    {
        private readonly Dictionary<string, File> _files = new Dictionary<string, File>();
        private readonly string _folder;

        public FileServices(string folder)
        {
            _folder = folder;
        }

        private string Resolve(string path)
        {
            return path.StartsWith("HOME:", StringComparison.Ordinal) ? _folder + "/HOME" + path.Substring(5) : path;
        }

        /// <summary>
        /// One File object a path, so a change written through one reaches every holder.
        /// </summary>
        public File GetFile(string path)
        {
            path = Resolve(path);
            lock (_files)
            {
                File file;
                if (!_files.TryGetValue(path, out file))
                {
                    file = new File(path);
                    _files.Add(path, file);
                }
                return file;
            }
        }

        public IEnumerable<FileInfo> GetFiles(string folder, string pattern)
        {
            folder = Resolve(folder);
            if (!Directory.Exists(folder))
            {
                return new FileInfo[0];
            }
            return Directory.GetFiles(folder, pattern ?? "*").OrderBy(f => f).Select(f => new FileInfo(f)).ToList();
        }

        public void DeleteFile(string path)
        {
            System.IO.File.Delete(Resolve(path));
        }

        public Stream Get(string path)
        {
            path = Resolve(path);
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("S_errno_ENOENT (code=550)");
            }
            return new MemoryStream(System.IO.File.ReadAllBytes(path));
        }
    }

    public class File
    {
        internal File(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public event Handler<File> ChangedLowPriority;

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public Stream GetReadStream()
        {
            return System.IO.File.Exists(Path) ? new MemoryStream(System.IO.File.ReadAllBytes(Path)) : null;
        }

        public static string ReadToEnd(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool WriteAllText(File file, string text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file.Path));
            System.IO.File.WriteAllText(file.Path, text);
            file.ChangedLowPriority?.Invoke(file);
            return true;
        }
    }

    public class FileInfo
    {
        internal FileInfo(string fullPath)
        {
            FullPath = fullPath;
            Name = System.IO.Path.GetFileName(fullPath);
        }

        public string Name { get; private set; }

        public string FullPath { get; private set; }
    }
}
