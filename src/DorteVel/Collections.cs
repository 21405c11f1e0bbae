/*
 * Two separate helpers. IndexedList is a keyed collection whose items supply their own key through
 * Index. TempFile owns one temporary file path and deletes that file on Dispose or, failing that,
 * on finalization; after either, Path throws.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace DorteVel
{
    /// <summary>
    /// KeyedCollection rejects a second item whose Index equals an existing key, throwing
    /// ArgumentException.
    /// </summary>
    class IndexedList<TKey, TValue> : KeyedCollection<TKey, TValue> where TValue : IIndexable<TKey>
    {
        protected override TKey GetKeyForItem(TValue item)
        {
            return item.Index;
        }

        public TValue ItemOrDefault(TKey key)
        {
            if (Contains(key))
                return this[key];
            // A missing key returns a new TValue for value types and null for reference types,
            // instead of the KeyNotFoundException the indexer throws.
            return typeof(TValue).IsValueType ? Activator.CreateInstance<TValue>() : default(TValue);
        }
    }

    sealed class TempFile : IDisposable
    {
        private string _path;

        /// <summary>
        /// GetTempFileName already creates an empty .tmp file on disk, which this instance then
        /// owns and deletes.
        /// </summary>
        public TempFile() : this(System.IO.Path.GetTempFileName()) { }

        public TempFile(string path)
        {
            // An empty string is rejected too, with the same ArgumentNullException.
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            _path = path;
        }

        public static TempFile GetTempFileWithExtension(string extension)
        {
            // The random name is then given the extension: "csv" gets a leading dot added, ".csv"
            // is used as is, and null or empty gives ".tmp".
            string path = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName();

            if (String.IsNullOrEmpty(extension))
                path += ".tmp";
            else
            {
                if (extension[0] != '.')
                    path += ".";
                path += extension;
            }

            File.Create(path).Close(); // Explicitly create the file with 0 bytes of content.

            return new TempFile(path);
        }

        public string Path
        {
            get
            {
                // A null _path is the disposed state set at the end of Dispose.
                if (_path == null)
                    throw new ObjectDisposedException(GetType().Name);
                return _path;
            }
        }

        // Runs only if Dispose is not called.
        ~TempFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Prevent the finalizer from running a second time.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Delete the file once and forget its path.
            if (_path != null)
            {
                // Any failure to delete is swallowed so neither Dispose nor the finalizer throws;
                // the path is cleared anyway, so deletion is never retried.
                try
                {
                    File.Delete(_path);
                }
                catch
                {
                }
                _path = null;
            }
        }
    }
}
