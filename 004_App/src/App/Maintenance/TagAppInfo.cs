using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class TagAppInfo
{
    [DataMember(Name = "appId")] internal int AppId { get; set; }

    [DataMember(Name = "appName")] internal string AppName { get; set; }

    [DataMember(Name = "iconImg")] internal string IconUrl { get; set; }
}
