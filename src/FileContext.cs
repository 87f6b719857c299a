/*
 * Lists every file path under a directory tree, depth-first: a folder's own files come first, then
 * each subfolder's files in turn. The walk is lazy and starts over each time the object is
 * enumerated.
 */
using System.Collections.Generic;
using System.IO;

namespace SqlScriptRunner
{
    public class FileContext : IEnumerable<string>
    {
        private static IEnumerable<string> traversal(string path)
        {
            // Because the iterator is lazy, this check runs on the first MoveNext, not in the
            // constructor, so a missing folder throws only when enumeration begins.
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            foreach (var file in Directory.GetFiles(path))
            {
                yield return file;
            }
            foreach (var dir in Directory.GetDirectories(path))
            {
                foreach (var file in traversal(dir)) yield return file;
            }
        }

        private string path;
        public FileContext(string path)
        {
            this.path = path;
        }

        public IEnumerator<string> GetEnumerator()
        {
            return traversal(path).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
