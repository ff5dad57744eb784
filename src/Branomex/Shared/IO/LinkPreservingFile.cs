/*
 * Writes text as BOM-less UTF-8, or raw bytes, to a path. A new file is written under a unique
 * temporary name and then moved into place. An existing file is overwritten through an open handle
 * so every hard link to it sees the new content, and a side copy restores the old bytes if that
 * write fails.
 */
using System;
using System.IO;
using System.Text;

namespace Branomex.Shared.IO
{
    /// <summary>
    /// Writes a config document without replacing a hardlinked inode.
    /// </summary>
    internal static class LinkPreservingFile
    {
        private static readonly Encoding Utf8NoBom =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        public static void WriteAllText(string path, string text)
        {
            WriteAllBytes(path, Utf8NoBom.GetBytes(text));
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            if (!File.Exists(path))
            {
                var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllBytes(temp, bytes);
                    File.Move(temp, path);
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }

                return;
            }

            var backupPath = path + ".bak-" + Guid.NewGuid().ToString("N");
            // The backup is a full copy taken before any byte changes. It is deleted after a
            // successful write or a completed restore.
            File.Copy(path, backupPath);

            try
            {
                WriteInPlace(path, bytes);
            }
            catch
            {
                try
                {
                    WriteInPlace(path, File.ReadAllBytes(backupPath));
                }
                catch
                {
                    // If the restore also fails, that exception propagates and the backup file
                    // stays on disk.
                    throw;
                }

                File.Delete(backupPath);
                throw;
            }

            File.Delete(backupPath);
        }

        private static void WriteInPlace(string path, byte[] bytes)
        {
            using (var stream = new FileStream(
                       path,
                       FileMode.Open,
                       FileAccess.Write,
                       FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Truncating after the write drops stale tail bytes when the new content is
                // shorter; writing 100 bytes over 120 leaves exactly 100.
                stream.SetLength(bytes.Length);
                stream.Flush(flushToDisk: true);
            }
        }
    }
}
