/*
 * Turns an arbitrary object graph into a DotLiquid Hash for template rendering by walking its
 * public properties through reflection. Each non-null property is classified by its runtime type.
 * Leaf values are copied, with strings optionally passed through the encoder, enums turned into
 * names and DateTime moved to local time. Objects whose types live in namespaces starting with
 * "Continua" become nested hashes, and collections of them become lists of hashes. String-keyed
 * dictionaries marked with a "dynamic" category become hashes of strings.
 */
using DotLiquid;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Continua.API.Notifications
{
    public static class NotificationModelConverter
    {
        /// <summary>
        /// Picks the type that decides whether a property is a leaf: the first generic argument if
        /// there is one, else the array element type, else the type itself. For example,
        /// List&lt;Foo&gt; gives Foo, Foo[] gives Foo, int? gives int and Dictionary&lt;string,
        /// Foo&gt; gives string.
        /// </summary>
        public static Type GetRealPropertyType(Type t)
        {
            Type result = t;

            Type[] arguments = t
                .GetGenericArguments();
            if (arguments.Any())
            {
                result = arguments
                .First();
            }
            else
            {
                // If first item in collection is a object, set that type as the real type of the property
                Type arrayType = t.GetElementType();
                if (arrayType != null)
                {
                    result = arrayType;                    
                }
            }

            return result;
        }

        /// <summary>
        /// Determines if a property type is to be treated as a sub hash.
        /// </summary>
        /// <param name="type">Property type to check</param>
        /// <returns>True when property should be treated as a sub hash.</returns>
        public static bool IsIterable(Type type)
        {
            // String is checked first because it implements IEnumerable and would otherwise be
            // treated as a collection.
            if (type == typeof(string))
            {
                return false;
            }
            if ((typeof(IEnumerable).IsAssignableFrom(type)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Anything outside a namespace beginning with "Continua" counts as a leaf, so framework
        /// and third-party objects are stored as they are rather than walked.
        /// </summary>
        public static bool IsPrimitive(Type propertyType)
        {
            return propertyType == typeof(string)
                || propertyType.IsValueType
                || propertyType.Namespace == null
                || !propertyType.Namespace.StartsWith("Continua");
        }

        public static bool IsStringDictionary(Type propertyType)
        {
            if (!propertyType.IsGenericType)
                return false;

            var typeDefinition = propertyType.GetGenericTypeDefinition();
            // Only the Dictionary and IDictionary generic definitions qualify; other dictionary
            // types fall through to the general rules.
            if (typeDefinition != typeof(Dictionary<,>) && typeDefinition != typeof(IDictionary<,>))
                return false;

            return propertyType.GetGenericArguments()[0] == typeof(string);
        }

        /// <summary>
        /// Starts with a fresh hash; a null object gives null.
        /// </summary>
        public static Hash Convert(object anonymousObject, Func<string, string> encodeValues = null)
        {
            return Convert(anonymousObject, null, encodeValues);
        }

        /// <summary>
        /// result is the hash to fill; when it is null a new one is made, so nested calls can
        /// extend a hash already stored under a property name.
        /// </summary>
        private static Hash Convert(object anonymousObject, Hash result, Func<string, string> encodeValues)
        {
            if (anonymousObject == null)
            {
                return null;
            }

            if (result == null)
            {
                result = new Hash();
            }

            foreach (PropertyInfo property in anonymousObject.GetType().GetProperties())
            {
                var value = property.GetValue(anonymousObject);

                // Null properties are skipped, so their keys are absent from the hash rather than
                // present with a null value.
                if (value != null)
                {
                    // The runtime type is used, not the declared property type, so a property
                    // declared as object is classified by what it holds.
                    var propertyType = value.GetType();

                    var realPropertyType = GetRealPropertyType(propertyType);

                    bool primitive = IsPrimitive(realPropertyType);

                    bool iterable = IsIterable(propertyType);

                    bool stringDictionary = IsStringDictionary(propertyType);

                    if (stringDictionary)
                    {
                        string category = string.Empty;
                        foreach (Attribute attribute in Attribute.GetCustomAttributes(property, true))
                        {
                            if (attribute is CategoryAttribute)
                                category = ((CategoryAttribute)attribute).Category;
                        }

                        // A string-keyed dictionary is converted entry by entry only when its
                        // property carries a Category of "dynamic" in any letter case. Otherwise
                        // the flag is cleared, and because its real type is string it is stored as
                        // the raw dictionary object.
                        if (!string.IsNullOrEmpty(category) && category.Equals("dynamic", StringComparison.OrdinalIgnoreCase))
                            stringDictionary = true;
                        else
                            stringDictionary = false;
                    }

                    if (!stringDictionary && primitive)
                    {
                        // Only a plain string value is encoded here; a list of strings takes the
                        // final branch and is copied unencoded.
                        if (encodeValues != null && propertyType == typeof(string))
                        {
                            result[property.Name] = encodeValues((string)value);
                        }
                        else if (realPropertyType.IsEnum)
                        {
                            // A single enum becomes its name, and a collection of enums becomes a
                            // list of names, so a list holding BuildFailed yields a list with the
                            // string "BuildFailed"; null elements stay null.
                            result[property.Name] = iterable
                                ? (object)((IEnumerable)value).Cast<object>().Select(e => e == null ? null : e.ToString()).ToList()
                                : value.ToString();
                        }
                        else if (propertyType == typeof(DateTime))
                        {
                            result[property.Name] = ((DateTime)value).ToLocalTime();
                        }
                        else
                        {
                            result[property.Name] = value;
                        }
                    }
                    else
                    {
                        // sub hash
                        if (!iterable)
                        {
                            // A non-collection object becomes a nested hash, filled into whatever
                            // hash is already stored under that property name.
                            result[property.Name] = Convert(value, (Hash)result[property.Name], encodeValues);
                        }
                        else
                        {
                            // generate keys for array/collection items
                            var collection = value as IEnumerable;
                            if (collection != null)
                            {
                                if (stringDictionary)
                                {
                                    Hash dictionaryResult = new Hash();
                                    foreach (dynamic item in collection)
                                    {
                                        // Entries whose key is not a non-empty, non-whitespace
                                        // string are dropped.
                                        if (!string.IsNullOrWhiteSpace(item.Key as string))
                                        {
                                            // A null dictionary value is stored as null.
                                            object rawValue = item.Value;
                                            string stringValue = rawValue == null ? null : rawValue.ToString();
                                            // Values are stored through ToString, then encoded
                                            // when an encoder is given; null values stay null and
                                            // are not passed to the encoder.
                                            dictionaryResult[item.Key] = encodeValues == null || stringValue == null ? stringValue : encodeValues(stringValue);
                                        }
                                    }

                                    result[property.Name] = dictionaryResult;                   
                                }
                                else
                                {
                                    // Each element is converted in enumeration order and the
                                    // results form the stored list; a null element adds a null
                                    // entry because Convert returns null for it.
                                    List<Hash> itemList = new List<Hash>();
                                    // item in collection
                                    foreach (dynamic item in collection)
                                    {
                                        Hash subResult = Convert(item, (Hash)result[property.Name], encodeValues);
                                        itemList.Add(subResult);
                                    }

                                    result[property.Name] = itemList;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
