using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Foundation.Common.Serialization
{
    /// <summary>
    /// Codecs that write a type with the DataContractSerializer in binary XML.
    /// </summary>
    public static class DataContractCodec
    {
        public static ICodec<T> Create<T>() => new Codec<T>();

        private sealed class Codec<T> : ICodec<T>
        {
            private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(T));

            public byte[] Encode(T value)
            {
                using (var stream = new MemoryStream())
                {
                    // The writer is disposed before ToArray so its buffered output reaches the
                    // stream.
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                    {
                        _serializer.WriteObject(writer, value);
                    }

                    return stream.ToArray();
                }
            }

            public T Decode(byte[] data)
            {
                // Max quotas lift the reader's size limits, so large payloads decode.
                using (var reader = XmlDictionaryReader.CreateBinaryReader(data, XmlDictionaryReaderQuotas.Max))
                {
                    // Throws if the data holds an object of another type.
                    return (T)_serializer.ReadObject(reader);
                }
            }
        }
    }
}
