/*
 * Command-line switches read by the CommandLine library. --report takes a comma-separated list,
 * and the other switches are flags that are false when absent.
 */
using System.Collections.Generic;
using CommandLine;
using Connect2.Models.Core;

namespace Connect2.Util
{
    public class LaunchOptions
    {
        [Option("report", Separator = ',')]
        public IList<string> ReportAction { get; set; }
        [Option("noupdate")]
        public bool NoUpdate { get; set; }
        [Option("nohotspot", HelpText = "Do not launch hotspot")]
        public bool NoHotspot { get; set; }
        [Option("silent")]
        public bool IsSilent { get; set; }
    }
}
