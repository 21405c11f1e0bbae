using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;

namespace DorteVel
{
    static class IO
    {
        /// <summary>
        /// Returns the next line that is not blank, trimmed, or null at end of stream.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public static string ReadNextLine(this TextReader reader)
        {
            string nextLine = reader.ReadLine();
            while (nextLine != null && ((nextLine = nextLine.Trim()) == ""))
                nextLine = reader.ReadLine();
            return nextLine;
        }

        /// <summary>
        /// Scans the archive from the start and matches on targetFile.Name alone. Throws
        /// FileNotFoundException if no entry has that name.
        /// </summary>
        public static byte[] ReadFileFromZip(string zipFileName, ZipEntry targetFile, long byteLimit = -1, long startPosition = 0)
        {
            ZipInputStream zis = null;
            try
            {
                zis = new ZipInputStream(File.OpenRead(zipFileName));

                ZipEntry target;
                while ((target = zis.GetNextEntry()) != null)
                {
                    if (target.Name == targetFile.Name)
                        break;
                }

                if (target == null)
                    throw new FileNotFoundException(targetFile.Name + " not found in " + zipFileName + ".");

                // GetNextEntry leaves the stream at the matched entry's data, so the read covers
                // only that entry.
                return zis.WithKnownLength(target).ReadData(byteLimit, startPosition);
            }
            finally
            {
                if (zis != null)
                    zis.Close();
            }
        }

        /// <summary>
        /// The entry that GetNextEntry has just opened on zis, as a stream whose Length is known:
        /// zis itself, or, for an entry whose size stands only in a data descriptor after its data,
        /// a copy of the entry read to its end.
        /// </summary>
        public static Stream WithKnownLength(this ZipInputStream zis, ZipEntry entry)
        {
            if (entry.Size >= 0)
                return zis;

            var copy = new MemoryStream();
            zis.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        public static byte[] ReadFileFromDisk(string fileName, long byteLimit = -1, long startPosition = 0)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return fs.ReadData(byteLimit, startPosition);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// startPosition is clamped to 0..Length, and a byteLimit of zero or less means the rest of
        /// the stream from there. The array always has byteLimit entries. Example: Length 100,
        /// start 40, limit 0 gives the last 60 bytes.
        /// </summary>
        static byte[] ReadData(this Stream fs, long byteLimit = -1, long startPosition = 0)
        {
            // Check startPosition is in range
            if (startPosition < 0)
                startPosition = 0;

            else if (startPosition > fs.Length)
                startPosition = fs.Length;

            // Check byteCount is in range
            if (byteLimit <= 0)
                byteLimit = fs.Length - startPosition;

            // Read data from input stream
            if (fs.SkipForward(startPosition) != startPosition)
                throw (new IOException(string.Format("Error seeking stream to position {0}", startPosition)));

            return fs.ReadBytes(byteLimit);
        }

        static byte[] ReadBytes(this Stream fs, long byteLimit)
        {
            byte[] data = new byte[byteLimit];
            int totalRead = 0, sizeRead;
            // Read may return fewer bytes than asked, so loop until the limit or end of stream.
            while (totalRead < byteLimit)
            {
                sizeRead = fs.Read(data, totalRead, (int)(byteLimit - totalRead));
                if (sizeRead <= 0)
                    break;
                totalRead += sizeRead;
            }
            return data;
        }

        static long SkipForward(this Stream fs, long skipCount)
        {
            int totalSkipped = 0, sizeRead;

            // Seek returns the new absolute position, which equals skipCount only when the stream
            // starts at position zero.
            if (skipCount > 0 && fs.CanSeek)
                return fs.Seek(skipCount, SeekOrigin.Current);

            // Non-seekable streams are skipped by reading into a throwaway buffer.
            byte[] data = new byte[skipCount];
            while (totalSkipped < skipCount)
            {
                sizeRead = fs.Read(data, totalSkipped, (int)(skipCount - totalSkipped));
                if (sizeRead <= 0)
                    break;
                totalSkipped += sizeRead;
            }
            return totalSkipped;
        }

        /// <summary>
        /// Returns at once; loading and printing run on a thread-pool thread.
        /// </summary>
        public static void PrintHtmlDocument(string fileName)
        {
            ThreadPool.QueueUserWorkItem(param =>
            {
                using (WebPagePump wpp = new WebPagePump())
                {
                    ManualResetEvent completed = new ManualResetEvent(false);
                    wpp.Completed += wb =>
                    {
                        wb.Print();
                        completed.Set();
                    };
                    // fileName must be absolute; a relative path makes the Uri constructor throw.
                    wpp.Navigate(new Uri(fileName));

                    // Loading may take up to 30 seconds. On timeout the pump is disposed without
                    // printing.
                    if (completed.WaitOne(30000))
                        // Wait for the document print process to finish.
                        Thread.Sleep(60000);
                }
            });
        }
    }
}
