namespace SelneRia.Services;

/// <summary>占用某本地端口的一个进程。</summary>
public class PortOwner
{
    public int Pid { get; set; }
    public string ProcessName { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>一类可清理的隐私痕迹；Name 同时是传给 CleanPrivacyAsync 的类别名。</summary>
public class PrivacyItem
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsSelected { get; set; } = true;
}
