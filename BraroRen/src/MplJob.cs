/*
 * Holds one job's settings, input files, a registry, an optional window selection, caller
 * callbacks, counters and result lists.
 */
using System;
using System.Collections.Generic;

namespace BraroRen
{
    public class MplJob
    {
        public MplSettings S;
        public List<DwgItem> Files = new List<DwgItem>();
        public MplRegistry Reg = new MplRegistry();
        public bool OnlySelected;                 // process only the selected windows
        /// <summary>
        /// Unlike the list fields, this set has no initializer, so it is null until assigned.
        /// </summary>
        public HashSet<string> SelectedHandles;   // entity handles of those windows
        public List<Win> UserWindows = new List<Win>();
        /// <summary>
        /// Each callback starts as a no-op and Cancelled starts as returning false, so all four can
        /// be invoked even if the caller never sets them.
        /// </summary>
        public Action<string> Status = s => { };
        public Func<bool> Cancelled = () => false;
        public Action<int, int> Progress = (a, b) => { };
        public Action<int, int> PageStart = (k, n) => { };
        public int PagesPlotted;                  // pages plotted
        public int Step;                          // main step
        public List<string> Outputs = new List<string>();
        public List<string> Errors = new List<string>();
    }
}
