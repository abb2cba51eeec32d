/*
 * Builds a group whose name comes from an XML node's RoleName child, then copies its name, members
 * and roles into a separate plain GroupDTO.
 */
namespace ImportFBS
{
    using System.Xml.XPath;
    using Continua.Common.Services.DataTransferObjects;

    internal class Group : GroupDTO
    {
        public Group(XPathNavigator xml)
        {
            var roleNameNode = xml.SelectSingleNode("RoleName");

            // When there is no RoleName child, Name keeps the value it had on construction.
            if (roleNameNode != null)
            {
                Name = roleNameNode.Value;
            }
        }

        public GroupDTO ConvertToGroupDTO()
        {
            var retVal = new GroupDTO
            {
                Name = Name
            };

            foreach (var member in Members)
            {
                retVal.Members.Add(member);
            }

            foreach (var role in Roles)
            {
                retVal.Roles.Add(role);
            }

            return retVal;
        }
    }
}
