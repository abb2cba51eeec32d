using System;

namespace Continua.Core.EntityValidation
{
    /// <summary>
    /// Marks a property whose value the entity validation does not descend into.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SkipRecursiveValidationAttribute : Attribute
    {
    }
}
