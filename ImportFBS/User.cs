using System;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;

namespace ImportFBS
{
	/// <summary>
	/// Data transfer object for FBS User.
	/// </summary>
	class User : UserDTO
	{
		/// <summary>
		/// Used to create a FBS user DTO. 
		/// </summary>
		/// <param name="xml">Passed in by the FBS Importer.</param>
		public User(XPathNavigator xml, string defaultPassword, bool isLDAP)
            : base()
		{
			// SetName runs first. Its result does not depend on the account type.
			this.SetName(xml);

			this.IsLdapUser = isLDAP;
			XPathNavigator temp = xml.SelectSingleNode("Username");
			if (temp != null)
			{
				this.UserName = temp.Value;
			}

			temp = xml.SelectSingleNode("Email");
			if (temp != null)
			{
				this.Email = temp.Value;
			}

			if (!isLDAP)
			{
				// FBS passwords are encrypted, cannot import passwords
				this.Password = defaultPassword;
			}
			else if (!string.IsNullOrEmpty(this.UserName))
			{
				XPathNavigator domainNav = xml.SelectSingleNode("Domain");
				// For directory users the name becomes "name@domain", for example "jsmith" with
				// domain "CORP" gives "jsmith@CORP". A missing Domain element throws, and the
				// caller logs it.
				this.UserName += string.Format("@{0}", domainNav.Value);	               
			}
		}

		/// <summary>
		/// Convert this object to a Continua UserDTO
		/// </summary>
		/// <returns></returns>
		public UserDTO ConvertToUserDTO()
		{
			var dto = new UserDTO
			{
				FirstName = this.FirstName,
				LastName = this.LastName,
				Email = this.Email,
				UserName = this.UserName,
				Password = this.Password,
				IsLdapUser = this.IsLdapUser,
				Enabled = true,
			};

			return dto;
		}

		private void SetName(XPathNavigator xml)
		{
			XPathNavigator temp = xml.SelectSingleNode("FullName");
			string fullName = temp == null ? "" : temp.Value;
			if (fullName.Trim().Contains(' '))
			{
				// Split at the first space: "Ann Marie Lee" gives first name "Ann" and last name
				// "Marie Lee".
				this.FirstName = fullName.Substring(0, fullName.IndexOf(' '));
				this.LastName = fullName.Substring(fullName.IndexOf(' ') + 1);
			}
			else
			{
				// A single word, or an empty name, goes into both FirstName and LastName.
				this.FirstName = fullName;
				this.LastName = fullName;
			}
		}
	}
}
