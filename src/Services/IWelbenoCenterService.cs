using System.Text.Json.Nodes;

namespace SelneRia.Services;

/// <summary>葫芦中心授权接口：签名 POST 一个动作，返回响应 JSON 根节点。</summary>
public interface IWelbenoCenterService
{
    Task<JsonObject> PostAsync(string action, object body);
}
