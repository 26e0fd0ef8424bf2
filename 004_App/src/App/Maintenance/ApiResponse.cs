using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class ApiResponse<T0>
{
    [DataMember(Name = "code")] internal int Code;

    [DataMember(Name = "data")] internal T0 Data;

    [DataMember(Name = "msg")] internal string Message;
}
