/*
 * Plain data for one product card. Every string defaults to empty and Feats to an empty array, so
 * none start null.
 */
namespace SelneRia.ViewModels;

/// <summary>葫芦全家桶中的一个产品卡片。</summary>
public sealed class WelbenoProduct
{
    public string Icon { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Desc { get; set; } = "";
    public string[] Feats { get; set; } = Array.Empty<string>();
    public string Url { get; set; } = "";
}
