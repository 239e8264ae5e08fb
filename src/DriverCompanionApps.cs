/*
 * Chooses the companion apps to offer alongside drivers. Only non-null built-in entries whose name
 * contains one fixed product string are kept, and AppInstallQueue.Unique removes repeats before
 * the list is returned.
 */
using System;
using System.Collections.Generic;

namespace DriverBox {
    internal static class DriverCompanionApps {
        public static List<AppItem> Select(bool isPublic, IEnumerable<AppItem> apps, bool updatesOnly = false) {
            var output = new List<AppItem>();
            if (apps == null) return output;
            foreach (var app in apps) {
                if (app == null || !app.Builtin) continue;
                if (string.IsNullOrWhiteSpace(app.Name) ||
                    app.Name.IndexOf("Яндекс Браузер", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                output.Add(app);
            }
            return AppInstallQueue.Unique(output);
        }
    }
}
