// Stand-in for UnityEngine.JsonUtility: JSON with the Unity serializer's rules, written and read by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's rules: the fields (never properties) that are public or [SerializeField], not static, const,
    /// readonly or [NonSerialized], of a serializable type: primitives, string, enums (as numbers), the engine's
    /// structs, [Serializable] classes and structs, and List&lt;T&gt; / T[] of those. Dictionaries and other
    /// collections, interfaces, abstract types and references to UnityEngine.Object are left out. Reading keeps
    /// the values of fields the JSON doesn't name, and leaves no serialized string, list or nested object null.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            Culture = CultureInfo.InvariantCulture,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>The object's serialized fields as JSON ("" for null; "{}" for a primitive, string or collection).</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (type.IsPrimitive || type.IsEnum || obj is string || obj is IEnumerable) return "{}";
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = new JsonTextWriter(text))
                {
                    writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                    writer.Indentation = 4;
                    serializer.Serialize(writer, obj, type);
                }
                return text.ToString();
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>A new object of the type filled from the JSON. UnityEngine.Object types can't be made this way.</summary>
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    return serializer.Deserialize(reader, type);
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // ---- Unity's serialization rules ----

        const int MaxDepth = 10;

        static readonly Assembly engineAssembly = typeof(Object).Assembly;

        /// <summary>A field the Unity serializer saves.</summary>
        internal static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral) return false;
            if (field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) return false;
            return IsSerializableType(field.FieldType, true);
        }

        internal static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive) return type != typeof(IntPtr) && type != typeof(UIntPtr);
            if (type == typeof(string) || type.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(type)) return false;
            if (type.IsArray)
                return allowCollection && type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType(), false);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializableType(type.GetGenericArguments()[0], false);
            if (type.IsInterface || type.IsAbstract || type.IsPointer || type.IsGenericTypeDefinition) return false;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            // The runtime's own types (Dictionary, DateTime, decimal, Nullable, ...) are not Unity-serializable.
            if (type.Assembly == typeof(object).Assembly) return false;
            // The engine's value types (Vector3, Color, LayerMask, ...) always are.
            if (type.IsValueType && type.Assembly == engineAssembly && type.Namespace == "UnityEngine") return true;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>The serialized fields of a type, base classes first. The engine's own object classes
        /// (Object, Component, MonoBehaviour, ...) contribute none.</summary>
        internal static List<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var fields = new List<FieldInfo>();
            var names = new HashSet<string>();
            foreach (Type t in chain)
            {
                if (t.Assembly == engineAssembly && typeof(Object).IsAssignableFrom(t)) continue;
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerializedField(field) && names.Add(field.Name)) fields.Add(field);
                }
            }
            return fields;
        }

        /// <summary>A new instance as Unity's serializer makes one: the parameterless constructor when there is
        /// one (public or not), else an object with no constructor run.</summary>
        internal static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        static object EmptyValue(Type type)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            return CreateInstance(type);
        }

        /// <summary>After reading: serialized strings, lists and nested objects left null get an empty value,
        /// as the Unity serializer never leaves them null.</summary>
        static void FillNulls(object target, int depth)
        {
            if (target == null || depth >= MaxDepth) return;
            foreach (FieldInfo field in SerializedFields(target.GetType()))
            {
                Type type = field.FieldType;
                if (type.IsValueType) continue;
                if (field.GetValue(target) != null) continue;
                object value = EmptyValue(type);
                if (!type.IsArray && type != typeof(string) && !(value is IList)) FillNulls(value, depth + 1);
                field.SetValue(target, value);
            }
        }

        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
            {
                // Serializable classes are written field by field even if they are enumerable.
                if (!objectType.IsPrimitive && !objectType.IsEnum && objectType != typeof(string) && !objectType.IsArray
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                    && objectType.Assembly != typeof(object).Assembly)
                {
                    return CreateObjectContract(objectType);
                }
                return base.CreateContract(objectType);
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (!objectType.IsAbstract && !objectType.IsInterface)
                {
                    contract.DefaultCreator = () => CreateInstance(objectType);
                    contract.DefaultCreatorNonPublic = false;
                    contract.OverrideCreator = null;
                    contract.CreatorParameters.Clear();
                }
                contract.OnDeserializedCallbacks.Add((o, context) => FillNulls(o, 0));
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                foreach (FieldInfo field in SerializedFields(type))
                {
                    JsonProperty property = CreateProperty(field, memberSerialization);
                    property.PropertyName = field.Name;
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.ValueProvider = new FieldValueProvider(field);
                    properties.Add(property);
                }
                return properties;
            }
        }

        /// <summary>Reads and writes a field; a null string or list is written as "" or [] as Unity does.</summary>
        sealed class FieldValueProvider : IValueProvider
        {
            readonly FieldInfo field;

            public FieldValueProvider(FieldInfo field) => this.field = field;

            public object GetValue(object target)
            {
                object value = field.GetValue(target);
                if (value != null) return value;
                Type type = field.FieldType;
                if (type == typeof(string) || type.IsArray || typeof(IList).IsAssignableFrom(type)) return EmptyValue(type);
                return null;
            }

            public void SetValue(object target, object value) => field.SetValue(target, value);
        }
    }
}
