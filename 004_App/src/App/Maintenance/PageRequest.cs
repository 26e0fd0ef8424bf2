using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class PageRequest
{
    [DataMember(Name = "appPageId")] internal int PageId;
}
