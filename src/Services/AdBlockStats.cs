/*
 * Plain counts of ad-block rules, enabled rules and hosts entries.
 */
namespace SelneRia.Services
{
    public class AdBlockStats
    {
        public int TotalRules { get; set; }
        public int EnabledRules { get; set; }
        public int HostsEntries { get; set; }
    }
}
