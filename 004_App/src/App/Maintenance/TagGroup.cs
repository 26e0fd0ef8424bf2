using System.Collections.Generic;
using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class TagGroup
{
    [DataMember(Name = "appList")] internal List<TagAppInfo> AppList { get; set; }

    [DataMember(Name = "tagName")] internal string TagName { get; set; }

    [DataMember(Name = "tagTitle")] internal string TagTitle { get; set; }
}
