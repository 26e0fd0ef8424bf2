using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class AppPage
{
    [DataMember(Name = "appPageId")] internal int PageId;

    /// <summary>页面组件列表（<see cref="ResponseEnvelope"/> 的 JSON 数组）</summary>
    [DataMember(Name = "content")] internal string Content;
}
