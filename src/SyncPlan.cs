/*
 * A sync plan held as a list of items, each pairing a relative path with an action; the plan
 * itself only queries that list. Changes counts the Download, Remove and Restore items, and
 * DownloadBytes sums the file sizes of the Download items.
 */
using System.Collections.Generic;
using System.Linq;

namespace MoriaModLauncher
{
    public class PlanItem
    {
        public enum Kind { UpToDate, Download, KeepLocal, Remove, Restore, LeaveModified }
        public Kind Action;
        public ModFile File;     // null pro prvek navíc
        public string Rel;
        public string Note;
        public bool NeedsBackup;
    }

    // Vyhodnocený plán bez jakýchkoli zápisů.
    public class SyncPlan
    {
        public List<PlanItem> Items = new List<PlanItem>();
        public Manifest Manifest;
        public IEnumerable<PlanItem> Of(PlanItem.Kind k) { return Items.Where(i => i.Action == k); }
        public int Changes { get { return Items.Count(i => i.Action == PlanItem.Kind.Download || i.Action == PlanItem.Kind.Remove || i.Action == PlanItem.Kind.Restore); } }
        /// <summary>
        /// Reads File.Size, so every Download item needs a non-null File.
        /// </summary>
        public long DownloadBytes { get { return Of(PlanItem.Kind.Download).Sum(i => i.File.Size); } }
    }
}
