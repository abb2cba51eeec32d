using System;

namespace Continua.Shared.Variables
{
    /// <summary>
    /// A named scope of variables (application, project, configuration...) whose lookups fall back to its parent.
    /// </summary>
    [Serializable]
    public class VariableNamespace
    {
        protected VariableNamespace()
        {
        }

        public VariableNamespace(string name, VariableNamespace parent)
        {
            Name = name;
            Parent = parent;
        }

        public virtual string Name { get; protected set; }

        public virtual VariableNamespace Parent { get; protected set; }

        /// <summary>
        /// A copy of this namespace and of its parents.
        /// </summary>
        public virtual VariableNamespace Copy()
        {
            return new VariableNamespace(Name, Parent?.Copy());
        }
    }
}
