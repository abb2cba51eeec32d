using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Names the variable element types (Continua.Common.Expressions.ElementType names) that a
    /// PlugInPropertyType member may edit.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ValidElementTypes : Attribute
    {
        public ValidElementTypes(params string[] items)
        {
            Items = items;
        }

        public string[] Items { get; }
    }
}
