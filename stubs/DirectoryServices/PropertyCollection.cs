// Stand-in for System.DirectoryServices' property cache (see DirectoryEntry.cs): only what LdapUtilities calls.
// As in Active Directory, a value is typed by its attribute's syntax in the directory's schema: byte[] for the
// binary syntaxes (such as objectSid's octet string), a string for the rest.
using System.Collections.Generic;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        // Octet String, Binary, Certificate, Certificate List, Certificate Pair, JPEG, Audio (RFC 4517, RFC 2252).
        private static readonly HashSet<string> BinarySyntaxes = new HashSet<string>
        {
            "1.3.6.1.4.1.1466.115.121.1.40", "1.3.6.1.4.1.1466.115.121.1.5", "1.3.6.1.4.1.1466.115.121.1.8",
            "1.3.6.1.4.1.1466.115.121.1.9", "1.3.6.1.4.1.1466.115.121.1.10", "1.3.6.1.4.1.1466.115.121.1.28",
            "1.3.6.1.4.1.1466.115.121.1.4"
        };

        private readonly Dictionary<string, PropertyValueCollection> _properties =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(LdapAttributeSet attributes, LdapSchema schema)
        {
            foreach (LdapAttribute attribute in attributes)
            {
                var values = new List<object>();
                if (IsBinary(schema, attribute.Name))
                {
                    foreach (var value in attribute.ByteValueArray)
                    {
                        var bytes = new byte[value.Length];
                        Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
                        values.Add(bytes);
                    }
                }
                else
                {
                    values.AddRange(attribute.StringValueArray);
                }
                _properties[attribute.Name] = new PropertyValueCollection(values);
            }
        }

        /// <summary>
        /// The values of the named attribute; none when the entry does not have it.
        /// </summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                return _properties.TryGetValue(propertyName, out values) ? values : new PropertyValueCollection(new List<object>());
            }
        }

        private static bool IsBinary(LdapSchema schema, string attributeName)
        {
            // An attribute type without a syntax of its own takes its superior's.
            var type = schema.getAttributeSchema(attributeName.Split(';')[0]);
            while (type != null && type.SyntaxString == null && type.Superior != null)
                type = schema.getAttributeSchema(type.Superior);
            return type != null && type.SyntaxString != null && BinarySyntaxes.Contains(type.SyntaxString.Split('{')[0]);
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> _values;

        internal PropertyValueCollection(List<object> values)
        {
            _values = values;
        }

        /// <summary>
        /// Null for no value, the value itself for one, an object[] for several.
        /// </summary>
        public object Value
        {
            get { return _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray(); }
        }
    }
}
