using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class EventRequest
{
    [DataMember(Name = "eventCategory")] internal int Category;

    [DataMember(Name = "eventOperation")] internal int Operation;

    [DataMember(Name = "eventTag")] internal string Tag;
}
