using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.Shared.Extensions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A named value with a display name.
    /// </summary>
    public interface IEnumeration
    {
        int Value { get; }

        string Name { get; }

        string DisplayName { get; }
    }

    /// <summary>
    /// Base of the class-based enumerations: each member is a public static readonly field of the derived class.
    /// Two members are equal when they are of the same type and have the same value.
    /// </summary>
    [Serializable]
    public abstract class Enumeration : IEnumeration, IComparable
    {
        protected Enumeration()
        {
        }

        protected Enumeration(int value, string name, string displayName)
        {
            Value = value;
            Name = name;
            DisplayName = displayName ?? name.DeCamelCase();
        }

        public int Value { get; private set; }

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        public static IEnumerable<T> GetAll<T>() where T : Enumeration
        {
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(f => f.GetValue(null))
                .OfType<T>();
        }

        public override bool Equals(object obj)
        {
            return obj is Enumeration other && GetType() == other.GetType() && Value == other.Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public int CompareTo(object other)
        {
            return Value.CompareTo(((Enumeration)other).Value);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Something that can be asked to stop.
    /// </summary>
    public interface IStoppable
    {
        bool IsStopRequested { get; }
    }
}
