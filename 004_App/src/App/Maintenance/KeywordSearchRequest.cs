using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class KeywordSearchRequest
{
    [DataMember(Name = "keyWord")] internal string KeyWord;

    [DataMember(Name = "pageNum")] internal int PageNum;

    [DataMember(Name = "pageSize")] internal int PageSize;
}
