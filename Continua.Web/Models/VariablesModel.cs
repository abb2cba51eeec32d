/*
 * Groups the variables of one namespace with a read-only flag for display; the constructor only
 * assigns the three properties.
 */
using System.Collections.Generic;

namespace Continua.Web.Models
{
    public class VariablesModel
    {
        public VariablesModel(string @namespace, bool readOnly, IEnumerable<VariableModel> variables)
        {
            Namespace = @namespace;
            ReadOnly = readOnly;
            Variables = variables;
        }

        public string Namespace { get; set; }
        public bool ReadOnly { get; set; }
        public IEnumerable<VariableModel> Variables { get; set; }
    }
}
