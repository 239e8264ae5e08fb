/*
 * Runs one asynchronous Windows Update Agent driver search, online or against local metadata, and
 * turns each update accepted by Safe into an Offer. The COM objects form a chain from session to
 * searcher, search job, results and update collection, and the finally blocks release them in
 * reverse order. Each update and its identity are released even when reading their fields throws.
 * Await waits on the search job before EndSearch collects its results.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DriverBox {
    internal static partial class WindowsUpdates {
        public static List<Offer> Search(bool online, Action<string> log) {
            List<Offer> list = new List<Offer>();
            // All COM references start as null so that the outer finally can release whichever
            // ones were created before a failure.
            dynamic session = null, searcher = null, search = null, results = null, updates = null;
            try {
                session = Create("Microsoft.Update.Session");
                session.ClientApplicationID = "DriverBox Beta";
                searcher = session.CreateUpdateSearcher();
                searcher.Online = online;
                if (log != null) { log(online ? "Windows Update: поиск совместимых драйверов" : "Windows Update: локальные метаданные (без интернета)"); }
                search = searcher.BeginSearch("IsInstalled=0 and IsHidden=0 and Type='Driver'", new WuaCallback(), null);
                Await(search, 1.5);
                results = searcher.EndSearch(search);
                // Any code other than 2, the agent's succeeded value, throws an IOException that
                // names the code, and the outer finally still releases everything.
                if ((int)results.ResultCode != 2) { throw new IOException("Windows Update завершил поиск с ошибкой: " + results.ResultCode); }
                updates = results.Updates;
                for (int i = 0; i < (int)updates.Count; i++) {
                    dynamic update = updates.Item(i);
                    try {
                        // An update that Safe rejects is skipped here, but the inner finally still
                        // releases it.
                        if (!Safe(update)) { continue; }
                        dynamic identity = update.Identity;
                        try {
                            list.Add(new Offer { Id = identity.UpdateID, Title = update.Title, HardwareId = update.DriverHardwareID, Provider = update.DriverProvider, Class = update.DriverClass, Date = update.DriverVerDate });
                        } finally {
                            Release(identity);
                        }
                    } finally {
                        Release(update);
                    }
                }
            } finally {
                Release(updates);
                Release(results);
                Release(search);
                Release(searcher);
                Release(session);
            }
            // An empty list means the search succeeded but no update matched the query or passed
            // Safe.
            return list;
        }
    }
}
