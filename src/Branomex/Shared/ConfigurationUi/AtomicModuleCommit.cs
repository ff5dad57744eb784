/*
 * Applies a configuration save as one unit. It snapshots the files on disk, refuses to continue if
 * they no longer hold the text the caller expects, and runs the caller's steps in order. On any
 * failure it writes the snapshots back and runs the caller's restore step; problems during that
 * rollback go to a callback before the original exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Branomex.Shared.ConfigurationUi
{
    internal static class AtomicModuleCommit
    {
        /// <summary>
        /// Same sequence as Execute but without a YAML file: only the cfg file is snapshotted and
        /// restored, and a failing step skips the steps after it.
        /// </summary>
        public static void ExecuteCfg(
            string cfgPath,
            Action install,
            Action saveCfg,
            Action publish,
            Action restore,
            Action<Exception> rollbackFailed,
            string expectedCfg = null)
        {
            // The snapshot is taken before the check and before any step, so rollback returns
            // exactly the bytes that were read; null means the file was absent.
            var oldCfg = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null;
            CheckExpected(oldCfg, expectedCfg);

            try
            {
                install();
                saveCfg();
                publish();
            }
            catch
            {
                // The file restore runs before the caller's restore, and both run even if the
                // first fails; throw; then rethrows the failing step's own exception.
                try { RestoreAll(new[] { () => Restore(cfgPath, oldCfg), restore }); }
                catch (Exception exception) { rollbackFailed(exception); }
                throw;
            }
        }

        public static void Execute(
            string yamlPath,
            string yaml,
            string cfgPath,
            Action install,
            Action saveCfg,
            Action publish,
            Action restore,
            Action<Exception> rollbackFailed,
            string expectedYaml = null,
            string expectedCfg = null)
        {
            var oldYaml = File.Exists(yamlPath) ? File.ReadAllBytes(yamlPath) : null;
            var oldCfg = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null;
            CheckExpected(oldYaml, expectedYaml);
            CheckExpected(oldCfg, expectedCfg);
            try
            {
                // The YAML is written first, as UTF-8 without a byte order mark, so a failure in
                // any later step also rolls it back.
                Write(yamlPath, Encoding.UTF8.GetBytes(yaml));
                install();
                saveCfg();
                publish();
            }
            catch
            {
                try { RestoreAll(new[] { () => Restore(yamlPath, oldYaml), () => Restore(cfgPath, oldCfg), restore }); }
                catch (Exception exception) { rollbackFailed(exception); }
                throw;
            }
        }

        /// <summary>
        /// A null expectation disables the check, and a missing file compares as the empty string.
        /// The reader skips a byte order mark, so only the text is compared. Any difference, even
        /// in line endings, throws before anything is written.
        /// </summary>
        private static void CheckExpected(byte[] bytes, string expected)
        {
            if (expected == null)
                return;
            string actual;
            if (bytes == null)
            {
                actual = string.Empty;
            }
            else
            {
                using (var reader = new StreamReader(new MemoryStream(bytes), true))
                    actual = reader.ReadToEnd();
            }
            if (actual != expected)
                throw new ConcurrentConfigurationChangeException();
        }

        /// <summary>
        /// Every step runs even after earlier failures, and then one AggregateException lists all
        /// of them, so one failed restore does not stop the others.
        /// </summary>
        public static void RestoreAll(IEnumerable<Action> actions)
        {
            var failures = new List<Exception>();
            foreach (var action in actions)
            {
                try { action(); }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (failures.Count > 0)
                throw new AggregateException("Some configuration rollback steps failed.", failures);
        }

        private static void Restore(string path, byte[] bytes)
        {
            if (bytes == null)
            {
                // The file did not exist before, so whatever the failed save created goes.
                if (File.Exists(path))
                    File.Delete(path);
            }
            else
            {
                Write(path, bytes);
            }
        }

        private static void Write(string path, byte[] bytes)
        {
            Branomex.Shared.IO.LinkPreservingFile.WriteAllBytes(path, bytes);
        }
    }

    internal sealed class ConcurrentConfigurationChangeException : Exception
    {
        public ConcurrentConfigurationChangeException()
            : base("Configuration files changed before the save. Reload before applying.")
        {
        }
    }
}
