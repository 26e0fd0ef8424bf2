using System.Runtime.Serialization;

namespace App.Maintenance;

[DataContract]
internal class TokenBody
{
    [DataMember(Name = "token")] internal string Token;
}
