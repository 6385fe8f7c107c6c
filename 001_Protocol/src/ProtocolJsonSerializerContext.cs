using System.Text.Json.Serialization;

namespace Protocol
{
    [JsonSerializable(typeof(UserInfoResponse))]
    [JsonSerializable(typeof(UserInfo))]
    [JsonSerializable(typeof(VersionInfoResponse))]
    public partial class ProtocolJsonSerializerContext : JsonSerializerContext
    {
    }
}
