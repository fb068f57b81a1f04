using System;
using System.Collections.Generic;
using System.Reflection;
using Core.SocketClient.Attributes;
using Newtonsoft.Json;
using SocketIOClient.JsonSerializer;

namespace Core.SocketClient
{
    /// <summary>
    /// Lets the socket client send and receive Newtonsoft objects (JObject, anonymous payloads),
    /// writing enums marked with EnumNameProvider by their provided name.
    /// </summary>
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Converters = { new EnumNameConverter() }
        };

        public JsonSerializeResult Serialize(object[] data)
        {
            return new JsonSerializeResult { Json = JsonConvert.SerializeObject(data, _settings), Bytes = new List<byte[]>() };
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, _settings);
        }

        public T Deserialize<T>(string json, IList<byte[]> incomingBytes)
        {
            return Deserialize<T>(json);
        }

        private class EnumNameConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType)
            {
                return objectType.IsEnum && objectType.GetCustomAttribute<EnumNameProviderAttribute>() != null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.GetType().GetCustomAttribute<EnumNameProviderAttribute>().GetName((Enum)value));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
