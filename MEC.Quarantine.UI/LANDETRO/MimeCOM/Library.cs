namespace LANDETRO.MimeCOM
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The MIME library's entry points. InitW opens a library context whose messages keep their data
    /// in temporary files under the given folder; Uninit closes the context and deletes those files.
    /// Init and Uninit go in pairs, one pair per request.
    /// </summary>
    public static class Library
    {
        public static void InitW(string tempPath, out IntPtr library)
        {
            Directory.CreateDirectory(tempPath);
            library = GCHandle.ToIntPtr(GCHandle.Alloc(new LibraryContext(tempPath)));
        }

        public static IMimeMessage CreateMimeMessage(IntPtr library)
        {
            return new MimeMessageClass((LibraryContext)GCHandle.FromIntPtr(library).Target);
        }

        public static void Uninit(IntPtr library)
        {
            GCHandle handle = GCHandle.FromIntPtr(library);
            ((LibraryContext)handle.Target).Close();
            handle.Free();
        }
    }

    /// <summary>
    /// The temporary files of one library context.
    /// </summary>
    internal class LibraryContext
    {
        private readonly string tempPath;
        private readonly List<Stream> files = new List<Stream>();

        public LibraryContext(string tempPath)
        {
            this.tempPath = tempPath;
        }

        /// <summary>
        /// Opens a new temporary file, deleted when the context closes.
        /// </summary>
        public Stream CreateTempFile()
        {
            Stream file = new FileStream(Path.Combine(tempPath, "mime" + Guid.NewGuid().ToString("N") + ".tmp"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            files.Add(file);
            return file;
        }

        public void Close()
        {
            foreach (Stream file in files)
                file.Dispose();
            files.Clear();
        }
    }
}
