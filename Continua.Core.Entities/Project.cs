/*
 * A project is an entity that is also a securable sitting directly under the root. Setting Name
 * keeps the derived NameLower and NameSortCode values in step. Clone builds a new project from an
 * existing one, with copied variables, a slug made from the new name and the same build-number
 * settings.
 */
using Continua.Core.EntityInterfaces;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using System.ComponentModel.DataAnnotations;

namespace Continua.Core.Entities
{
	public class Project : Entity<Project>, ISecurable
	{
		public Project()
		{
			Slug = string.Empty;
			DailyBuildNumberResetNumber = -1;
		}

		public Project(string name, VariableNamespace applicationVariables = null, bool fullVariableNamespaceProvided = false)
			: this()
		{

			Name = name;
			// Unless fullVariableNamespaceProvided is true, a new namespace named "Project" is
			// built from applicationVariables; with true, the passed namespace is stored as is.
			// The parameterless constructor leaves Variables null.
			Variables = fullVariableNamespaceProvided ? applicationVariables : new VariableNamespace(nameof(Project), applicationVariables);
		}

		private string _name;

		[Required]
		[StringLength(128)]
		[RegularExpression("^(?:\\w|\\w[\\w \\{\\-\\}\\.\\(\\)\\:]*[\\w\\{\\-\\}\\.\\(\\)\\:]+)$", ErrorMessage = "Project Name must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
		public virtual string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
				// Both derived values are recomputed on every set, so they cannot drift from Name;
				// a null Name makes both null. ToLower here uses the current culture.
				NameLower = (_name == null) ? null : _name.ToLower();
				NameSortCode = (_name == null) ? null : StringSortingExtensions.GetAlphaNumericOrderToken(_name);
			}
		}

		[Required]
		[StringLength(128)]
		public virtual string NameLower { get; set; }

		[Required]
		[StringLength(256)]
		public virtual string NameSortCode { get; set; }

		[StringLength(1024)]
		public virtual string Description { get; set; }

		[Required]
		[StringLength(256)]
		[RegularExpression(@"^[\w][\w\-]*$", ErrorMessage = "Project Slug must start with a letter, number or underscore and can only contain letters, numbers, underscores, hyphens.")]
		public virtual string Slug { get; set; }

		public virtual int? NextBuildNumber { get; set; }

		[StringLength(128)]
		public virtual string VersionFormat { get; set; }

		public virtual bool DecrementBuildNumberOnDiscard { get; set; }

		public virtual int DailyBuildNumberResetNumber { get; set; }

		[Required]
		public virtual VariableNamespace Variables { get; protected set; }

		public override string ToString()
		{
			return string.Format("Name:[{0}]  Slug:[{1}]  NameSortCode:[{2}]  Id:[{3}]", Name, Slug, NameSortCode, Id);
		}

		public virtual ISecurable ParentSecurable
		{
			// A project's only securable parent is the root.
			get { return RootSecurable.Instance; }
		}

		public virtual Project Clone(string newName)
		{
			// Passing true stores the copied namespace directly instead of wrapping it again. Id
			// is not copied, so the clone starts with a default Id; NameLower and NameSortCode
			// come from the constructor setting Name.
			var clone = new Project(newName, this.Variables.Copy(), true);
			{
				// The slug is derived from the new name, not taken from the source project's Slug.
				clone.Slug = newName.Slugify();
				clone.Description = this.Description;
				clone.NextBuildNumber = this.NextBuildNumber;
				clone.VersionFormat = this.VersionFormat;
				clone.DecrementBuildNumberOnDiscard = this.DecrementBuildNumberOnDiscard;
				clone.DailyBuildNumberResetNumber = this.DailyBuildNumberResetNumber;
			};
			return clone;
		}

		public virtual SecurableType GetSecurableType() => SecurableType.Project;


		public virtual string GetSecurableName()
		{
			return Name;
		}
	}
}
