/*
 * Wraps System.IO directory and path calls behind an interface. DeletePath first resets the
 * attributes of every file under a directory and only then removes the whole tree in one recursive
 * delete.
 */
using System.IO;
using System.Threading.Tasks;
using Bralavia.SourceVersionControl.Interfaces;

namespace Bralavia.SourceVersionControl.Services
{
    public class FileServices : IFileServices
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public string PathCombine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public void DeletePath(string path)
        {
            // A path that does not exist is ignored, so deleting twice is harmless.
            if (Directory.Exists(path))
            {
                DirectoryInfo baseDir = new DirectoryInfo(path);
                // Resetting attributes first keeps read-only files from stopping the recursive
                // delete.
                SetAttributesNormal(baseDir);
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Walks the tree depth-first, resetting file attributes only; directories keep theirs.
        /// Parallel.For returns only after all its iterations finish, so every file has been reset
        /// before Directory.Delete runs.
        /// </summary>
        private void SetAttributesNormal(DirectoryInfo dir)
        {
            DirectoryInfo[] subDirectories = dir.GetDirectories();
            Parallel.For(0, subDirectories.Length, index => { SetAttributesNormal(subDirectories[index]); });

            FileInfo[] filesSetAttr = dir.GetFiles();
            Parallel.For(0, filesSetAttr.Length, index => { filesSetAttr[index].Attributes = FileAttributes.Normal; });
        }
    }
}
