/*
 * Turns an object's properties into dictionaries in two ways. ToDictionary reads one level of
 * properties through TypeDescriptor and casts or converts each value to the requested type.
 * ToFlattenedDictionary walks public readable properties recursively and writes dotted, indexed
 * keys. A BsonDocument source is first reparsed as JSON so TypeDescriptor can list its members,
 * and JValue wrappers are unwrapped to their raw values before conversion.
 */
using Newtonsoft.Json.Linq;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace TELTATRO.CQRS.Core.Extensions
{
    /// <summary>
    /// Utility methods for converting anonymous-type and CLR objects to dictionaries,
    /// and for flattening nested complex objects into a single-level property map.
    /// </summary>
    internal static class ObjectToDictionaryConverters
    {
        internal static IDictionary<string, object> ToDictionary(this object source, bool skipNestedChildObjects = false)
        {
            return source.ToDictionary<object>(skipNestedChildObjects);
        }

        internal static IDictionary<string, T> ToDictionary<T>(this object source, bool skipNestedChildObjects = false)
        {
            if (source == null) throw new NullReferenceException("Unable to convert anonymous object to a dictionary. The source anonymous object is null.");
            string sourceType = source.GetType().Name;
            // Matched by type name alone; the document's ToString text is parsed as JSON, and a
            // parse failure propagates to the caller.
            if (sourceType == "BsonDocument")
            {
                string jsonObject = source.ToString();
                source = JToken.Parse(jsonObject);
            }
            var dictionary = new Dictionary<string, T>();
            foreach (PropertyDescriptor propertyDescriptor in TypeDescriptor.GetProperties(source))
            {
                object? value = propertyDescriptor.GetValue(source);
                // JValue wraps a JSON scalar; unwrapping lets the type test below see the
                // underlying CLR value, e.g. a JSON number 5 becomes a long 5.
                if (IsOfType<JValue>(value))
                {
                    value = ((JValue?)value)?.Value;
                }
                if (IsOfType<T>(value))
                {
                    // With skipping on, a value that already is T but is not builtin (a nested
                    // class instance when T is object) is stored as default(T), so the key stays
                    // present without the nested object.
                    if (skipNestedChildObjects && !IsBuiltin(value))
                    {
                        dictionary.Add(propertyDescriptor.Name, default(T));
                    }
                    else
                    {
                        dictionary.Add(propertyDescriptor.Name, (T)value);
                    }
                }
                else
                {
                    // Values that are not already T go through Convert.ChangeType; any exception
                    // here, such as a value that is not IConvertible, is swallowed and that
                    // property is left out of the dictionary entirely.
                    try
                    {
                        // Null values reach this branch because null is never T; with skipping
                        // off, ChangeType returns null for a reference target but throws for a
                        // value type, which drops the key.
                        if (skipNestedChildObjects && (value is null || !IsBuiltin(value)))
                        {
                            dictionary.Add(propertyDescriptor.Name, default(T));
                        }
                        else
                        {
                            dictionary.Add(propertyDescriptor.Name, (T)Convert.ChangeType(value, typeof(T)));
                        }
                    }
                    catch { }
                }
            }
            return dictionary;
        }
        
        internal static IDictionary<string, object> ToFlattenedDictionary(this object source, string prefix = "")
        {
            var result = new Dictionary<string, object>();
            Flatten(result, source, prefix);
            return result;
        }

        /// <summary>
        /// Each readable property is written under name.Property. Strings and value types are
        /// stored as they are, enumerables get one key per item, and other objects recurse with the
        /// longer path. Example: an object whose Lines holds one item with Qty = 2 yields the key
        /// Lines[0].Qty with value 2.
        /// </summary>
        private static void Flatten(IDictionary<string, object> dictionary, object source, string name)
        {
            IEnumerable<PropertyInfo> properties = source.GetType().GetProperties().Where(x => x.CanRead);
            foreach (var p in properties)
            {
                var n = string.IsNullOrWhiteSpace(name) ? p.Name : name + "." + p.Name;
                var v = p.GetValue(source, null);

                // A null property still appears as a key, with a null value.
                if (v is null)
                {
                    dictionary[n] = null;
                    continue;
                }

                // Strings are taken here, before the IEnumerable check, otherwise they would be
                // split into per-character keys.
                if (v.GetType().IsValueTypeOrString())
                    dictionary[n] = v;
                else
                {
                    IEnumerable? e = v as IEnumerable;
                    if (e is not null)
                    {
                        // The index counts from zero per collection; an empty collection
                        // contributes no keys at all.
                        var itemCount = 0;
                        foreach (var item in e)
                        {
                            var itemKey = $"{n}[{itemCount++}]";
                            if (item is null || item.GetType().IsValueTypeOrString())
                                dictionary.Add(itemKey, item);
                            else
                                Flatten(dictionary, item, itemKey);
                        }
                    }
                    else
                        Flatten(dictionary, v, n);
                }
            }
        }

        /// <summary>
        /// Any struct counts, including DateTime, Guid and enums, so Flatten stores them whole
        /// rather than descending into their properties.
        /// </summary>
        internal static bool IsValueTypeOrString(this Type type) => type.IsValueType || type == typeof(string);

        private static bool IsOfType<T>(object? value)
        {
            return value is T;
        }

        /// <summary>
        /// Builtin means primitives other than IntPtr and UIntPtr, plus string, decimal and a bare
        /// object instance; DateTime and Guid are not builtin, so skipping replaces them with
        /// default(T).
        /// </summary>
        private static bool IsBuiltin(object o)
        {
            Type t = o.GetType();
            return ((t.IsPrimitive
                    && t != typeof(System.IntPtr)
                    && t != typeof(System.UIntPtr))
                    || t == typeof(string)
                    || t == typeof(object))
                    || t == typeof(decimal);
        }
    }
}
