using System.Linq;
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Xunit;

namespace CoreEntities.Tests
{
    /// <summary>
    /// A minimal versioned entity, so VersionContainer can be tested without any real configuration
    /// type.
    /// </summary>
    public class ConfigurationVersion : Entity<ConfigurationVersion>, IVersioned<ConfigurationVersion>
    {
        public virtual int Version { get; set; }
    }

    public class VersionedConfiguration : VersionContainer<ConfigurationVersion>
    {
    }

    public class EntityTests
    {
        [Fact]
        public void AProjectClonesWithItsVersioningAndVariables()
        {
            // "Application" is a root namespace with no parent. The project's own "Project" scope
            // hangs beneath it.
            var project = new Project("Web Site", new VariableNamespace("Application", null))
            {
                Description = "the site",
                NextBuildNumber = 42,
                VersionFormat = "1.0.$Build.BuildNumber$",
                DecrementBuildNumberOnDiscard = true,
                DailyBuildNumberResetNumber = 3,
                Slug = "Web_Site"
            };

            // The clone takes the new name. The parentheses and spaces check that its slug is made
            // from that name.
            var clone = project.Clone("Web Site 2 (beta)");

            Assert.Equal("Web Site 2 (beta)", clone.Name);
            // The slug is derived from the new name, not copied as "Web_Site".
            Assert.Equal("Web Site 2 (beta)".Slugify(), clone.Slug);
            Assert.Equal("the site", clone.Description);
            Assert.Equal(42, clone.NextBuildNumber);
            Assert.Equal("1.0.$Build.BuildNumber$", clone.VersionFormat);
            Assert.True(clone.DecrementBuildNumberOnDiscard);
            Assert.Equal(3, clone.DailyBuildNumberResetNumber);
            // The variables are copied, not shared, and not nested in a second "Project" scope.
            Assert.NotSame(project.Variables, clone.Variables);
            // The clone gets a fresh "Project" scope under the same "Application" parent.
            Assert.Equal("Project", clone.Variables.Name);
            Assert.Equal("Application", clone.Variables.Parent.Name);
        }

        [Fact]
        public void AppendedVersionsAreNumberedFromTheLatest()
        {
            var configuration = new VersionedConfiguration();
            var first = new ConfigurationVersion();
            var second = new ConfigurationVersion();

            // Each appended version is numbered one past the latest: first becomes 1, then second
            // becomes 2.
            configuration.AppendVersion(first);
            configuration.AppendVersion(second);

            Assert.Equal(1, first.Version);
            Assert.Equal(2, second.Version);
            Assert.Same(second, configuration.Latest);
            // Versions keeps the order of appending, and Latest is the last one appended.
            Assert.Equal(new[] { first, second }, configuration.Versions);
        }

        [Fact]
        public void ASystemEntityGetsItsLockedPermissions()
        {
            // The System user is fully locked. ProjectAdministrators can be edited but not
            // deleted. An unknown id gets the open defaults.
            var system = SystemDefinedEntities.GetDefaultPermissionsForEntity(WellKnownID.User.System);
            var projectAdministrators = SystemDefinedEntities.GetDefaultPermissionsForEntity(WellKnownID.Group.ProjectAdministrators);
            var unknown = SystemDefinedEntities.GetDefaultPermissionsForEntity(System.Guid.NewGuid());

            Assert.True(system.IsSystemDefined);
            Assert.False(system.IsEditable);
            Assert.False(system.IsDeletable);
            Assert.True(projectAdministrators.IsSystemDefined);
            Assert.True(projectAdministrators.IsEditable);
            Assert.False(projectAdministrators.IsDeletable);
            Assert.False(unknown.IsSystemDefined);
            Assert.True(unknown.IsEditable);
            Assert.True(unknown.IsDeletable);
        }

        [Fact]
        public void OnlyMarkedEntitiesAreRepopulatedOnStartup()
        {
            // Of these ids, only the SystemAdministrator role is marked for repopulation.
            Assert.True(SystemDefinedEntities.ShouldRepopulateEntityOnStartup(WellKnownID.Role.SystemAdministrator));
            Assert.False(SystemDefinedEntities.ShouldRepopulateEntityOnStartup(WellKnownID.Role.ProjectEditor));
            Assert.False(SystemDefinedEntities.ShouldRepopulateEntityOnStartup(System.Guid.NewGuid()));
        }

        [Fact]
        public void GroupsThatContainEachOtherListEachMemberOnce()
        {
            var outer = new Group("Outer") { Id = System.Guid.NewGuid() };
            var inner = new Group("Inner") { Id = System.Guid.NewGuid() };
            var user = new User("alice", "Alice", null, "a@example.com", true) { Id = System.Guid.NewGuid() };
            outer.Members.Add(inner);
            inner.Members.Add(user);
            // This closes a cycle: outer contains inner, which contains outer again.
            inner.Members.Add(outer);

            var members = outer.GetEntitiesForTesting().ToList();

            // Through the cycle, outer reaches inner, user and itself, each listed once: three
            // entries, no repeats.
            Assert.Equal(3, members.Count);
            Assert.Contains(user, members);
            Assert.Contains(inner, members);
        }
    }
}
