using System;
using System.Net;
using Newtonsoft.Json;

namespace SyreTra.Helper
{
    /// <summary>
    /// Writes an IPAddress as its text ("192.168.0.10") and reads it back.
    /// </summary>
    public class IPAddressConverter : JsonConverter
    {
        /// <summary>
        /// True for IPAddress.
        /// </summary>
        public override bool CanConvert(Type objectType) => typeof(IPAddress).IsAssignableFrom(objectType);

        /// <summary>
        /// Writes the address as a string.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());

        /// <summary>
        /// Parses the string; null stays null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => reader.TokenType == JsonToken.Null ? null : IPAddress.Parse((string)reader.Value);
    }

    /// <summary>
    /// Writes an IPEndPoint as "address:port" and reads it back.
    /// </summary>
    public class IPEndPointConverter : JsonConverter
    {
        /// <summary>
        /// True for IPEndPoint.
        /// </summary>
        public override bool CanConvert(Type objectType) => typeof(IPEndPoint).IsAssignableFrom(objectType);

        /// <summary>
        /// Writes the end point as a string.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());

        /// <summary>
        /// Parses "address:port" (the port after the last colon); null stays null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            string s = (string)reader.Value;
            int i = s.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(s.Substring(0, i).Trim('[', ']')), int.Parse(s.Substring(i + 1)));
        }
    }
}
