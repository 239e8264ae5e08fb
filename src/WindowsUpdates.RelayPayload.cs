/*
 * Copies full update package files, fetched through a fallback route, into the Windows Update
 * Agent cache. PrepareRelayPayload collects the update tree's nodes and fetches their distinct
 * file URLs. It then re-reads the tree and compares fingerprints, and ImportRelayNodes hands each
 * node its local files. COM objects are released in finally blocks as each step ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DriverBox
{
    internal static partial class WindowsUpdates
    {
        /// <summary>
        /// Children are imported before their parent, and any depth above 4 aborts with an
        /// IOException.
        /// </summary>
        private static void ImportRelayNodes(
            dynamic update,
            Dictionary<string, string> paths,
            int depth)
        {
            if (depth > 4)
                throw new IOException("Изменилась структура пакета WUA.");

            dynamic children = update.BundledUpdates;
            try
            {
                for (int index = 0; index < (int)children.Count; index++)
                {
                    dynamic child = children[index];
                    try
                    {
                        ImportRelayNodes(child, paths, depth + 1);
                    }
                    finally
                    {
                        Release((object)child);
                    }
                }
            }
            finally
            {
                Release((object)children);
            }

            // Nodes the agent already reports as downloaded, and nodes listing no files, are left
            // untouched.
            if ((bool)update.IsDownloaded)
                return;
            RelayNode owner = DescribeRelayNode(update);
            if (owner.Files.Count == 0)
                return;

            dynamic destination = Create("Microsoft.Update.StringColl");
            try
            {
                foreach (string fileUrl in owner.Files)
                {
                    string path;
                    // Every URL of the node must map to a file that still exists, so one missing
                    // file aborts the import instead of caching a partial set.
                    if (!paths.TryGetValue(fileUrl, out path) ||
                        !File.Exists(path))
                        throw new IOException("Отсутствует точный файл WUA.");
                    destination.Add(Path.GetFullPath(path));
                }
                update.CopyToCache(destination);
            }
            finally
            {
                Release((object)destination);
            }
        }

        /// <summary>
        /// UnavailableException passes through unchanged, while any other failure, including the
        /// IOExceptions raised below, is wrapped in a new IOException with the original as its
        /// inner exception.
        /// </summary>
        internal static void PrepareRelayPayload(
            object offeredUpdate,
            Action<string, int> progress)
        {
            try
            {
                dynamic update = offeredUpdate;
                var nodes = new List<RelayNode>();
                try { CollectRelayNodes(update, nodes, 0); }
                catch (COMException)
                {
                    throw new WuaRelay.UnavailableException(
                        "WUA не предоставил документированные метаданные полного пакета.");
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    throw new WuaRelay.UnavailableException(
                        "WUA не предоставляет сведения о полном CAB.");
                }

                List<string> urls = nodes.SelectMany(n => n.Files)
                    .Distinct(StringComparer.Ordinal).ToList();
                // Between 1 and 16 distinct URLs are accepted, and a URL shared by several nodes
                // counts once under case-sensitive comparison.
                if (urls.Count == 0 || urls.Count > 16)
                    throw new WuaRelay.UnavailableException(
                        "Нет поддерживаемого набора полных CAB.");

                // A nonzero URL count implies at least one node, so nodes[0] exists and supplies
                // the request's id and revision.
                RelayNode first = nodes[0];
                Dictionary<string, string> files = WuaRelay.Fetch(new WuaRelay.RequestPlan {
                    UpdateId = first.Id,
                    Revision = first.Revision,
                    Files = urls
                }, progress);

                var refreshed = new List<RelayNode>();
                // The tree is read again after the download, so changed metadata cancels the
                // import instead of caching files for a different revision.
                CollectRelayNodes(update, refreshed, 0);
                if (RelayFingerprint(nodes) != RelayFingerprint(refreshed))
                    throw new IOException("Метаданные WUA изменились во время загрузки.");
                if (progress != null)
                    progress("Проверка файлов · Windows Update", 100);

                ImportRelayNodes(update, files, 0);
                // Success is judged by the root reporting IsDownloaded after the import, not by
                // CopyToCache returning.
                if (!(bool)update.IsDownloaded)
                    throw new IOException(
                        "WUA не принял полный набор файлов. Установка отменена.");
                if (progress != null)
                    progress("Windows Update подтвердил файлы серверного маршрута", 100);
            }
            catch (WuaRelay.UnavailableException) { throw; }
            catch (Exception error)
            {
                throw new IOException(
                    "Резерв WUA не прошёл загрузку или проверку Windows: " + error.Message,
                    error);
            }
        }

        public static bool IsDownloadTransportFailure(
            Exception error, bool installationStarted)
        {
            // Once installation has started, no error counts as a download failure.
            if (installationStarted) return false;
            if (error is TimeoutException) return true;
            var com = error as COMException;
            if (com == null) return false;
            // The unchecked cast reinterprets the signed HRESULT, for example -2147012894 becomes
            // 0x80072EE2, so it can be compared with the hex constants.
            uint code = unchecked((uint)com.ErrorCode);
            return code == 0x80072ee2 || code == 0x80072ee7 ||
                code == 0x80072efd || code == 0x8024401c ||
                code == 0x80244023 || code == 0x8024402c;
        }

        private static object Create(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId);
            if (type == null)
                throw new IOException("Windows Update Agent недоступен.");
            return Activator.CreateInstance(type);
        }

        private static void Release(object obj)
        {
            // FinalReleaseComObject drops every wrapper reference at once, so the object must not
            // be used afterwards, and non-COM values are ignored.
            if (obj != null && Marshal.IsComObject(obj))
                Marshal.FinalReleaseComObject(obj);
        }
    }
}
