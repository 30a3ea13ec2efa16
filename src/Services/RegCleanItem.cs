/*
 * Holds one registry entry offered for cleanup: display text, a selection flag that defaults to
 * true, and the hive, view, key path and optional value name that locate it.
 */
using Microsoft.Win32;

namespace SelneRia.Services;

/// <summary>安全的注册表清理项（残留卸载项、失效路径）。</summary>
public class RegCleanItem
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = ""; // 残留卸载项 / 失效路径
    public string Target { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsSelected { get; set; } = true;
    public string KeyPath { get; set; } = "";
    public RegistryHive Hive { get; set; }
    public RegistryView View { get; set; }
    public string? ValueName { get; set; }
}
