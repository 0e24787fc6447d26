/*
 * Keeps one volume's scanned backup items and derives totals and an Italian summary from the items
 * that are selected or required. Payload turns them into an anonymous object for serialization.
 * KeepChoices copies earlier selections onto a fresh scan, and ApplyPublished takes item kinds and
 * a new revision from a remote response. Neither method changes a required item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Milenex
{
    internal sealed class BackupInventory
    {
        public string Volume;
        public string Revision = Guid.NewGuid().ToString("N");
        public DateTime Scanned = DateTime.UtcNow;
        public List<BackupItem> Entries = new List<BackupItem>();
        public List<string> ManagedExclusions = new List<string>();
        /// <summary>
        /// All is true on an empty set, so with no kept items the inventory counts as complete.
        /// </summary>
        public bool Complete { get { return Entries.Where(x => x.Selected || x.Required).All(x => x.SizeComplete); } }
        public long SelectedBytes { get { return Entries.Where(x => x.Selected || x.Required).Sum(x => x.Bytes); } }
        public long ExcludedBytes { get { return Entries.Where(x => !x.Selected && !x.Required).Sum(x => x.Bytes); } }
        /// <summary>
        /// When any kept item's size is incomplete, the prefix marks the total as a lower bound.
        /// </summary>
        public string Summary { get { return (Complete ? "Da conservare: " : "Da conservare: almeno ") + BackupPlanner.Size(SelectedBytes) + " · esclusi " + BackupPlanner.Size(ExcludedBytes); } }
        public object Payload()
        {
            var engine = BackupEngineInstaller.Ready();
            // Required items are reported as selected even if their Selected flag is false.
            return new {
                entries = Entries.Select(x => new { id = x.Id, name = x.Name, kind = x.Kind, bytes = x.Bytes, required = x.Required, selected = x.Required || x.Selected, sizeComplete = x.SizeComplete, unreadable = x.Unreadable }).ToArray(),
                options = new { deep = 1, drivers = false, engineReady = engine, needsEngine = !engine }
            };
        }
        internal void KeepChoices(BackupInventory previous)
        {
            if (previous == null || !string.Equals(BackupPlanner.Canonical(Volume), BackupPlanner.Canonical(previous.Volume), StringComparison.OrdinalIgnoreCase)) return;
            // Ids that occur more than once in the previous scan are dropped, so a match is never
            // ambiguous and ToDictionary cannot throw on a duplicate key.
            var old = previous.Entries.GroupBy(x => x.Id).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First());
            foreach (var item in Entries)
            {
                BackupItem before;
                if (item.Required || !old.TryGetValue(item.Id, out before)) continue;
                // Source paths are compared as canonical, sorted and case-insensitive lists, so a
                // reordered list still matches but a changed one keeps the new default.
                if (!BackupPlanner.Sources(item).Select(BackupPlanner.Canonical).OrderBy(x => x).SequenceEqual(BackupPlanner.Sources(before).Select(BackupPlanner.Canonical).OrderBy(x => x), StringComparer.OrdinalIgnoreCase)) continue;
                item.Selected = before.Selected;
                if (new[] { "game", "program", "data" }.Contains(before.Kind)) item.Kind = before.Kind;
            }
        }
        internal void ApplyPublished(Dictionary<string, object> response)
        {
            object raw;
            if (!response.TryGetValue("inventory", out raw)) throw new InvalidDataException("Inventario remoto assente.");
            var inventory = raw as Dictionary<string, object>;
            // The revision must be 32 lowercase hex digits, the same shape as a new Revision (Guid "N").
            if (inventory == null || !inventory.ContainsKey("revision") || !Regex.IsMatch(Convert.ToString(inventory["revision"]), @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Revisione inventario non valida.");
            var kinds = new Dictionary<string, string>();
            object entries;
            // A missing entries key leaves kinds empty, so only the revision is taken.
            if (inventory.TryGetValue("entries", out entries))
                foreach (var value in (System.Collections.IEnumerable)entries)
                {
                    var entry = value as Dictionary<string, object>;
                    if (entry == null) throw new InvalidDataException("Inventario remoto non valido.");
                    // An entry without id or kind throws KeyNotFoundException from the indexer.
                    var id = Convert.ToString(entry["id"]);
                    var kind = Convert.ToString(entry["kind"]);
                    // Unknown kinds are skipped, and a repeated id keeps its last kind.
                    if (new[] { "game", "program", "data" }.Contains(kind)) kinds[id] = kind;
                }
            foreach (var item in Entries) if (!item.Required && kinds.ContainsKey(item.Id)) item.Kind = kinds[item.Id];
            // This runs only after every entry has parsed, so a failure leaves kinds and revision
            // untouched.
            Revision = Convert.ToString(inventory["revision"]);
        }
    }
}
