using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class AppNameResult
{
    [DataMember(Name = "appName")] internal string AppName;
}
