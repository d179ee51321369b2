using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Foundation.Common
{
    /// <summary>
    /// A boolean kept as a value of its own, so data containers and codecs can store it.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(BoolJsonConverter))]
    public readonly struct Bool : IEquatable<Bool>
    {
        public static readonly Bool True = new Bool(true);
        public static readonly Bool False = new Bool(false);

        private readonly bool _value;

        private Bool(bool value)
        {
            _value = value;
        }

        public static implicit operator Bool(bool value) => value ? True : False;

        public static implicit operator bool(Bool value) => value._value;

        public bool Equals(Bool other) => _value == other._value;

        public override bool Equals(object obj) => obj is Bool other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);

        private sealed class BoolJsonConverter : JsonConverter<Bool>
        {
            public override void WriteJson(JsonWriter writer, Bool value, JsonSerializer serializer)
                => writer.WriteValue(value._value);

            // Accepts JSON booleans and numbers (a registry DWORD reads as a number).
            public override Bool ReadJson(JsonReader reader, Type objectType, Bool existingValue, bool hasExistingValue, JsonSerializer serializer)
                => Convert.ToBoolean(reader.Value, CultureInfo.InvariantCulture);
        }
    }
}
