using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class AppClassify
{
    [DataMember(Name = "appClassifyId")] internal int AppClassifyId;

    [DataMember(Name = "classifyName")] internal string ClassifyName;
}
