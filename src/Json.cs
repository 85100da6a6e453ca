/*
 * Converts between JSON bytes and any data-contract type, building a new serializer on each call.
 * Read and Write share the same settings, so bytes from Write can be read back by Read.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace LongerLauncher_velbetro
{
    // Built-in DataContractJsonSerializer only -- no third-party DLLs.
    public static class Json
    {
        public static T Read<T>(byte[] data)
        {
            // UseSimpleDictionaryFormat makes dictionaries map to plain JSON objects keyed by
            // entry key, not to arrays of key/value pairs.
            var s = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream(data))
                return (T)s.ReadObject(ms);
        }

        public static byte[] Write<T>(T value)
        {
            var s = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream())
            {
                s.WriteObject(ms, value);
                return ms.ToArray();
            }
        }
    }
}
