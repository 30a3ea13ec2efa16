/*
 * Holds one usage counter per resource, filled from the account service's quota response.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelneRia.Services;

public class WelbenoQuota
{
    public string Resource { get; set; } = "";
    public string Unit { get; set; } = "次";
    public string Cycle { get; set; } = "day";
    public string CycleKey { get; set; } = "";
    public long Free { get; set; }
    public long Used { get; set; }
    public long Remaining { get; set; }
    public long Over { get; set; }
    public int CoinPrice { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Example: Free 10, Used 10, CoinPrice 2 gives true. A CoinPrice of 0 never needs a charge.
    /// </summary>
    public bool NeedCharge => Used >= Free && CoinPrice > 0;
}
