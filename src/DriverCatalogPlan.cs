/*
 * Plain data types for a plan of items, each with source and target paths, duplicate flag,
 * selection and packages, plus tallies of an apply run; the plan derives its duplicate and move
 * counts from its items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DriverBox
{
    internal sealed class DriverCatalogPlanItem
    {
        public string Source;
        public string Target;
        public string Category;
        public string Provider;
        public string Version;
        public bool Duplicate;
        public string DuplicateOf;
        public bool Selected = true;
        public List<InfPackage> Packages = new List<InfPackage>();
    }

    internal sealed class DriverCatalogPlan
    {
        public readonly List<DriverCatalogPlanItem> Items = new List<DriverCatalogPlanItem>();
        public int PackageCount;

        public int DuplicateCount { get { return Items.Count(x => x.Duplicate); } }
        /// <summary>
        /// Counts non-duplicate items whose paths differ, ignoring Selected; an item with an empty
        /// path counts as a move.
        /// </summary>
        public int MoveCount { get { return Items.Count(x => !x.Duplicate && !SamePath(x.Source, x.Target)); } }

        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Full paths with trailing separators trimmed, compared case-insensitively, so "C:\A\"
            // matches "c:\a".
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class DriverCatalogApplyResult
    {
        public int Moved;
        public int Quarantined;
        public int EmptyFoldersRemoved;
        public int Skipped;
        public readonly List<string> Errors = new List<string>();
    }
}
