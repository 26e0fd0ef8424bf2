using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class SignatureBody
{
    [DataMember(Name = "infoStr")] internal string InfoStr;
    [DataMember(Name = "idStr")] internal string IdStr;
    [DataMember(Name = "timeStr")] internal string TimeStr;
    [DataMember(Name = "sigStr")] internal string SigStr;
}
