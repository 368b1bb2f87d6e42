/*
 * Converts T and its subtypes to and from JSON objects tagged with their concrete type, so one
 * settings list can hold plug-in types. Writing and reading both go through a private serializer
 * that sees only public instance fields and has no converter for T types.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DetourCore
{
    /// <summary>
    /// Writes a <typeparamref name="T"/> (component, odometry or map settings) with its own type
    /// ("$type": full name and assembly) and its public fields, and reads it back as that type, so
    /// plug-in types round-trip through detour.json.
    /// </summary>
    public class JSONLoader<T> : JsonConverter
    {
        class PublicFields : DefaultContractResolver
        {
            /// <summary>
            /// Properties are never written, nor are fields marked NonSerialized or JsonIgnore.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsDefined(typeof(JsonIgnoreAttribute))).Cast<MemberInfo>().ToList();

            protected override JsonContract CreateContract(Type objectType)
            {
                var c = base.CreateContract(objectType);
                // Clears any converter the contract picked up for T types, so the inner serializer
                // writes and fills their fields directly.
                if (typeof(T).IsAssignableFrom(objectType)) c.Converter = null;
                return c;
            }
        }

        static readonly JsonSerializer fields = JsonSerializer.Create(new JsonSerializerSettings
            { ContractResolver = new PublicFields(), ObjectCreationHandling = ObjectCreationHandling.Replace });

        public override bool CanConvert(Type objectType) => typeof(T).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var jo = JObject.FromObject(value, fields);
            // The type's full name plus its assembly's short name, which Type.GetType resolves on
            // read only if that assembly is loaded.
            jo.AddFirst(new JProperty("$type", value.GetType().FullName + ", " + value.GetType().Assembly.GetName().Name));
            jo.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var jo = JObject.Load(reader);
            var typeName = (string)jo["$type"];
            // With no $type the declared type is used; a name that cannot be resolved throws
            // rather than dropping the entry.
            var type = typeName == null ? objectType : Type.GetType(typeName)
                ?? throw new JsonSerializationException($"type {typeName} is not loaded (is its plug-in missing?)");
            if (!typeof(T).IsAssignableFrom(type) || type.IsAbstract)
                throw new JsonSerializationException($"{typeName} is not a {typeof(T).Name}");
            jo.Remove("$type");
            // Needs a parameterless constructor; fields absent from the JSON keep the values that
            // constructor gives them.
            var obj = Activator.CreateInstance(type);
            fields.Populate(jo.CreateReader(), obj);
            return obj;
        }
    }
}
