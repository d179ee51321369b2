using System;
using System.Collections.Concurrent;
using System.Text;
using Foundation.Annotations;
using Newtonsoft.Json;

namespace Foundation.Common.Serialization
{
    /// <summary>
    /// Turns values of one type into bytes and back.
    /// </summary>
    public interface ICodec<T>
    {
        byte[] Encode(T value);

        T Decode(byte[] data);
    }

    /// <summary>
    /// The process-wide binary codecs that data containers store values with; a type without a
    /// registered codec is stored as UTF-8 JSON (a string as its UTF-8 text).
    /// </summary>
    public static class BitCodec
    {
        private static readonly ConcurrentDictionary<Type, object> Codecs = new ConcurrentDictionary<Type, object>();

        public static void RegisterCodec<T>(ICodec<T> codec)
        {
            Codecs[typeof(T)] = Check.NotNull(codec, nameof(codec));
        }

        internal static bool HasCodec<T>() => Codecs.ContainsKey(typeof(T));

        internal static byte[] Encode<T>(T value)
        {
            if (Codecs.TryGetValue(typeof(T), out var codec))
            {
                return ((ICodec<T>)codec).Encode(value);
            }

            return Encoding.UTF8.GetBytes(value as string ?? JsonConvert.SerializeObject(value));
        }

        internal static T Decode<T>(byte[] data)
        {
            if (Codecs.TryGetValue(typeof(T), out var codec))
            {
                return ((ICodec<T>)codec).Decode(data);
            }

            var text = Encoding.UTF8.GetString(data);
            return typeof(T) == typeof(string) ? (T)(object)text : JsonConvert.DeserializeObject<T>(text);
        }
    }
}
