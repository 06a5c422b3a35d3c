  /*
   * Holds lazily built, shared Json.NET configurations: two JsonSerializer instances that write
   * enums as names and drop null-valued members, and a JsonSerializerSettings object for Bridge
   * messages. Each getter builds its object on first access and then returns that same instance,
   * so a converter or option a caller adds to the returned object affects every later user.
   */
  using Newtonsoft.Json;
  using Newtonsoft.Json.Converters;
  using Newtonsoft.Json.Serialization;

  namespace Evbevik.Common.Utils
  {
      public static class JsonUtil
      {
        private static JsonSerializer serializer;
        private static JsonSerializer compactSerializer;
        private static JsonSerializerSettings bridgeJsonSerializationSettings;

        public static JsonSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new JsonSerializer();
                    serializer.Converters.Add(new StringEnumConverter());
                    // Null-valued members are left out of the output, so a reader sees them as
                    // missing rather than as null.
                    serializer.NullValueHandling = NullValueHandling.Ignore;
                }
                return serializer;
            }
        }

        /// <summary>
        /// Сериализатор с меньшим использованием памяти и процессора за счет отсутсвия форматирования (Formatting.None)
        /// </summary>
        public static JsonSerializer CompactSerializer
        {
            get
            {
                if (compactSerializer == null)
                {
                    compactSerializer = new JsonSerializer();
                    compactSerializer.Converters.Add(new StringEnumConverter());
                    compactSerializer.NullValueHandling = NullValueHandling.Ignore;
                    compactSerializer.Formatting = Formatting.None;
                }
                return compactSerializer;
            }
        }

        /// <summary>
        /// Настройки сериализации, использующиеся при отправке Json сообщений в Bridge
        /// </summary>
        public static JsonSerializerSettings BridgeJsonSerializationSettings
        {
            get
            {
                if (bridgeJsonSerializationSettings == null)
                {
                    // TypeNameHandling.Auto writes a $type property only where an object's runtime
                    // type differs from its declared type, letting the receiver rebuild derived
                    // types.
                    bridgeJsonSerializationSettings = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        ContractResolver = new DefaultContractResolver
                        {
                            IgnoreSerializableAttribute = true
                        }
                    };
                    //Enum преобразувется в строку даже при сериализации объекта в объект
                    bridgeJsonSerializationSettings.Converters.Add(new StringEnumConverter());
                }
                return bridgeJsonSerializationSettings;
            }
        }
    }
}
