// Replacement for the file-system part of the outside abstraction library Internal.Rothko: only
// the members that the product calls, over System.IO.
namespace Internal.Rothko {
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public interface IFileFacade {
        IFileInfo GetFile(string path);
        /// <summary>
        /// A null encoding lets the byte order mark decide, as File.ReadAllText(path) does.
        /// </summary>
        string ReadAllText(string path, Encoding encoding);
    }

    public interface IFileInfo {
        string Name { get; }
        string FullName { get; }
        string DirectoryName { get; }
        bool Exists { get; }
        StreamReader OpenText();
    }

    public interface IDirectoryInfo {
        IEnumerable<IFileInfo> EnumerateFiles(string searchPattern);
    }

    public class FileFacade : IFileFacade {
        public IFileInfo GetFile(string path) {
            return new FileInfo(path);
        }

        public string ReadAllText(string path, Encoding encoding) {
            return encoding == null ? File.ReadAllText(path) : File.ReadAllText(path, encoding);
        }
    }

    public class FileInfo : IFileInfo {
        readonly System.IO.FileInfo file;

        public FileInfo(string fileName) {
            file = new System.IO.FileInfo(fileName);
        }

        public string Name { get { return file.Name; } }
        public string FullName { get { return file.FullName; } }
        public string DirectoryName { get { return file.DirectoryName; } }
        public bool Exists { get { return file.Exists; } }
        public StreamReader OpenText() { return file.OpenText(); }
    }

    public class DirectoryInfo : IDirectoryInfo {
        readonly System.IO.DirectoryInfo directory;

        public DirectoryInfo(string path) {
            directory = new System.IO.DirectoryInfo(path);
        }

        public IEnumerable<IFileInfo> EnumerateFiles(string searchPattern) {
            return directory.EnumerateFiles(searchPattern).Select(file => (IFileInfo)new FileInfo(file.FullName));
        }
    }
}
