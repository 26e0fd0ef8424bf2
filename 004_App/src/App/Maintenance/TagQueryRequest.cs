using System.Collections.Generic;
using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class TagQueryRequest
{
    [DataMember(Name = "packageNames")] internal List<string> PackageNames { get; set; }

    [DataMember(Name = "useTagIds")] internal List<int> UseTagIds { get; set; }
}
