/*
 * Carries match traffic through Mirror as a NetworkMessage; ToString renders the JSON-marked
 * fields as indented JSON, writing type as its enum name, and the logs print that text.
 */
using System;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Assets.Scripts.Network
{
    [JsonObject(MemberSerialization.OptIn)]
    public struct NetworkMatchMessage : NetworkMessage
    {
        [JsonProperty, JsonConverter(typeof(StringEnumConverter))] public NetworkMatchMessageTypeEnum type;
        [JsonProperty] public int? connId;
        [JsonProperty] public Guid matchId;
        [JsonProperty] public int userId;

        public override string ToString() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }
}
