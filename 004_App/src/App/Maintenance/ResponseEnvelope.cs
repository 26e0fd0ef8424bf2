using System.Runtime.Serialization;

namespace App.Maintenance;

/// <summary>
/// 页面组件：类型与其内容
/// </summary>
[DataContract]
internal class ResponseEnvelope
{
    [DataMember(Name = "type")] internal string Type;

    [DataMember(Name = "data")] internal StorePage DataField;
}
