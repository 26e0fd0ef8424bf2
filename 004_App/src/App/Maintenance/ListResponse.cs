using System.Collections.Generic;
using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class ListResponse<T0>
{
    [DataMember(Name = "code")] internal int Code;

    [DataMember(Name = "data")] internal List<T0> Data;

    [DataMember(Name = "msg")] internal string Message;
}
