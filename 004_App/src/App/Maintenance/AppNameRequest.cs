using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class AppNameRequest
{
    [DataMember(Name = "appName")] internal string AppName;
}
