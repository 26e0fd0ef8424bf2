using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class VersionRequest
{
    [DataMember(Name = "versionName")] internal string VersionName;
}
