// Stand-in for the host engine's CECommon library (CECommon): the engine's global state, its deep
// copy, its process and OCR result files (plain JSON here, where the engine encrypts them) and the
// placeholder filler it hands to activities. Only the members that the zone selection activity and
// the example host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CECommon.Interfaces;
using CECommon.Structures;
using Newtonsoft.Json;

namespace CECommon
{
    public enum ExecutingAssembly
    {
        Stand_Alone,
        Schedule
    }

    public enum Shortcuts
    {
        None,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public static class Global
    {
        public static ExecutingAssembly ExecutingAssembly { get; set; } = ExecutingAssembly.Stand_Alone;

        public static bool IsDesignerModeAdvanced { get; set; }

        /// <summary>Characters left out when list values are compared with zone values.</summary>
        public static char[] AnonIgnoreChars { get; set; } = new char[] { '.', ',', ';', ':', '!', '?', '"', '\'', '|', '-' };

        public static Guid LoadedConfigId { get; set; }
    }

    /// <summary>A deep copy field by field, as for a [Serializable] object; setters are not called.</summary>
    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            return (T)Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static object Copy(object source, Dictionary<object, object> copies)
        {
            if (source == null || source is string || source is Type || source is Delegate || source.GetType().IsValueType)
                return source;
            if (copies.TryGetValue(source, out object done))
                return done;

            Type type = source.GetType();
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!type.GetElementType().IsValueType)
                {
                    for (int i = 0; i < array.Length; i++)
                        arrayCopy.SetValue(Copy(array.GetValue(i), copies), i);
                }
                return arrayCopy;
            }

            object copy = RuntimeHelpers.GetUninitializedObject(type);
            copies[source] = copy;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, Copy(field.GetValue(source), copies));
            }
            return copy;
        }
    }

    /// <summary>
    /// The engine's process and OCR result files. The engine encrypts them; the stand-in writes
    /// plain JSON.
    /// </summary>
    public static class Crypto
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            Converters =
            {
                new ConcreteTypeConverter<IExtractionField, ExtractionField>(),
                new ConcreteTypeConverter<IExtractionResult, ExtractionResult>(),
                new ConcreteTypeConverter<IAlternative, Alternative>()
            }
        };

        public static void SerializeDocProcess(string fileName, IDocumentProcess process)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(process, settings));
        }

        public static DocumentProcess DeserializeDocProcess(string fileName)
        {
            return JsonConvert.DeserializeObject<DocumentProcess>(File.ReadAllText(fileName), settings);
        }

        public static void SerializeOcrResults(string fileName, List<OcrResult> results, int processId)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(results, settings));
        }

        public static List<OcrResult> DeserializeOcrResults(string fileName, bool isDelete, int processId)
        {
            var results = JsonConvert.DeserializeObject<List<OcrResult>>(File.ReadAllText(fileName), settings);
            if (isDelete)
                File.Delete(fileName);
            return results;
        }

        /// <summary>Reads an interface-typed member as the stand-in's class for it.</summary>
        private class ConcreteTypeConverter<TInterface, TClass> : JsonConverter where TClass : TInterface
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return serializer.Deserialize<TClass>(reader);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }

    /// <summary>Fills each {Name} placeholder with the process's property of that name.</summary>
    public class FieldPopulator : IFieldPopulator
    {
        public string ConvertText(string text, IDocumentProcess docProcess)
        {
            if (text == null)
                return null;

            return Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                var property = typeof(IDocumentProcess).GetProperty(m.Groups[1].Value);
                return property == null ? m.Value : Convert.ToString(property.GetValue(docProcess));
            });
        }

        public string ConvertPath(string text, IDocumentProcess docProcess)
        {
            return ConvertText(text, docProcess);
        }
    }
}
