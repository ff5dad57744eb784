/*
 * Snapshots a YAML file and a CFG file before a save, then runs the caller's install, save and
 * publish steps in order. If any step throws, it writes the snapshots back, runs the caller's
 * restore action and rethrows the original exception. ExecuteCfg covers saves that touch only the
 * CFG file, while Execute first writes the YAML text itself. Optional expected texts stop a commit
 * when a file's contents no longer match what the caller read. Every write goes through a
 * temporary sibling file that then takes the target's place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Branomex.Shared.ConfigurationUi
{
    /// <summary>Persists a YAML sidecar and generated CFG file as one rollback unit.</summary>
    internal static class AtomicModuleCommit
    {
        public static void ExecuteCfg(string cfgPath, Action install, Action saveCfg, Action publish, Action restore, Action<Exception> rollbackFailed, string expectedCfg = null)
        {
            // A null snapshot records that the file did not exist, so rollback deletes the file
            // instead of rewriting it.
            byte[] oldCfg = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null;
            // The check runs before any step, so a ConcurrentConfigurationChangeException leaves
            // all files untouched and no rollback runs.
            CheckExpected(oldCfg, expectedCfg);
            try { install(); saveCfg(); publish(); }
            catch
            {
                // A rollback failure goes to rollbackFailed rather than replacing the original
                // error, which the bare throw rethrows with its stack intact.
                try { RestoreAll(new Action[] { () => Restore(cfgPath, oldCfg), restore }); }
                catch (Exception exception) { rollbackFailed(exception); }
                throw;
            }
        }

        public static void Execute(string yamlPath, string yaml, string cfgPath, Action install, Action saveCfg, Action publish, Action restore, Action<Exception> rollbackFailed, string expectedYaml = null, string expectedCfg = null)
        {
            byte[] oldYaml = File.Exists(yamlPath) ? File.ReadAllBytes(yamlPath) : null;
            byte[] oldCfg = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null;
            CheckExpected(oldYaml, expectedYaml);
            CheckExpected(oldCfg, expectedCfg);
            try
            {
                // The YAML is written before install, so if install or a later step throws, the
                // catch puts the old bytes back or removes a file that did not exist before.
                Write(yamlPath, Encoding.UTF8.GetBytes(yaml));
                install();
                saveCfg();
                publish();
            }
            catch
            {
                try { RestoreAll(new Action[] { () => Restore(yamlPath, oldYaml), () => Restore(cfgPath, oldCfg), restore }); }
                catch (Exception exception) { rollbackFailed(exception); }
                throw;
            }
        }

        private static void CheckExpected(byte[] bytes, string expected)
        {
            // A null expected value turns the check off. A missing file compares as empty text, so
            // an expected value of "" passes when the file is absent.
            if (expected == null) return;
            string current;
            if (bytes == null) current = string.Empty;
            else
            {
                // Byte order mark detection is on, so a leading mark selects the encoding and is
                // not part of the compared text.
                using (StreamReader reader = new StreamReader(new MemoryStream(bytes), true)) { current = reader.ReadToEnd(); }
            }
            if (current != expected) throw new ConcurrentConfigurationChangeException();
        }

        public static void RestoreAll(IEnumerable<Action> actions)
        {
            // Each action runs even after an earlier one fails, and all failures are thrown
            // together as one AggregateException.
            List<Exception> failures = new List<Exception>();
            foreach (Action action in actions)
            {
                try { action(); }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (failures.Count > 0) throw new AggregateException("Some configuration rollback steps failed.", failures);
        }

        private static void Restore(string path, byte[] bytes)
        {
            if (bytes == null) { if (File.Exists(path)) File.Delete(path); return; }
            Write(path, bytes);
        }

        private static void Write(string path, byte[] bytes)
        {
            // The GUID suffix gives each write its own temporary file next to the target. The
            // finally block deletes it if the replace or move did not consume it.
            string temporary = path + ".ui-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                // File.Replace needs an existing destination, so Move handles the first write of a
                // file.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
