using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class AppInfo3
{
    [DataMember(Name = "appId")] internal int AppId { get; set; }

    [DataMember(Name = "appName")] internal string AppName { get; set; }

    [DataMember(Name = "iconImg")] internal string IconUrl { get; set; }
}
