using System;
using System.IO;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Importers.Tests
{
    // The importers against the running server, on small folders of the other systems' files.
    public class ImportTests : IClassFixture<RunningServer>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test imports from its own empty
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));

        public ImportTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Deleting recursively removes the job subfolders as well.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ImportJenkinsCreatesAProjectPerJob()
        {
            // Each job is a folder under jobs holding config.xml, and the project takes its name
            // from the folder. This job covers a parameter, an SCM remote, a trigger and a build
            // step.
            WriteFile("jobs/alpha/config.xml", @"<?xml version='1.0' encoding='UTF-8'?>
<project>
  <description>The alpha job</description>
  <properties>
    <hudson.model.ParametersDefinitionProperty>
      <parameterDefinitions>
        <hudson.model.StringParameterDefinition>
          <name>Target</name>
          <description>What to build</description>
          <defaultValue>Release</defaultValue>
        </hudson.model.StringParameterDefinition>
      </parameterDefinitions>
    </hudson.model.ParametersDefinitionProperty>
  </properties>
  <scm class='hudson.scm.SubversionSCM'>
    <locations>
      <hudson.scm.SubversionSCM_-ModuleLocation>
        <remote>http://127.0.0.1/svn/alpha/trunk</remote>
      </hudson.scm.SubversionSCM_-ModuleLocation>
    </locations>
  </scm>
  <disabled>false</disabled>
  <triggers>
    <hudson.triggers.SCMTrigger>
      <spec>H/15 * * * *</spec>
    </hudson.triggers.SCMTrigger>
  </triggers>
  <builders>
    <hudson.tasks.BatchFile>
      <command>build.cmd</command>
    </hudson.tasks.BatchFile>
  </builders>
</project>");
            // The second job is disabled, and its remote has no name of its own. This covers the
            // Enabled flag and the repository name built from the configuration's name.
            WriteFile("jobs/beta/config.xml", @"<?xml version='1.0' encoding='UTF-8'?>
<project>
  <description>The beta job</description>
  <scm class='hudson.plugins.git.GitSCM'>
    <userRemoteConfigs>
      <hudson.plugins.git.UserRemoteConfig>
        <url>http://127.0.0.1/git/beta.git</url>
      </hudson.plugins.git.UserRemoteConfig>
    </userRemoteConfigs>
  </scm>
  <disabled>true</disabled>
</project>");

            // The importer's copy is pointed at the port on which the class fixture's server
            // listens.
            var output = Programs.RunOnPort(ServiceEndpoints.Port, Programs.Jenkins, "/jenkinsfolder=" + _folder, "/username=" + RunningServer.AdminUserName, "/password=" + RunningServer.AdminPassword);

            Assert.Contains("Connected to Continua as 'admin'.", output);
            using (var client = ServiceClientFactory<IConfigurationService>.CreateClient())
            {
                var configurations = client.Proxy.GetConfigurations().ToList();
                // includeStages is needed for the Stages assert. The list from GetConfigurations
                // is enough for Enabled and variables.
                var alpha = client.Proxy.GetConfigurationById(configurations.Single(x => x.Name == "alpha").Id, includeStages: true);
                Assert.Equal("The alpha job", alpha.Description);
                Assert.True(alpha.Enabled);
                Assert.Equal("Release", alpha.Variables.Single(x => x.Name == "Target").Value);
                // The repository is named after the SCM kind plus the job name, e.g.
                // Subversion-alpha.
                Assert.Single(alpha.Repositories, x => x.Name == "Subversion-alpha");
                Assert.Single(alpha.Triggers);
                Assert.NotEmpty(alpha.Stages);
                Assert.False(configurations.Single(x => x.Name == "beta").Enabled);
                // A remote without a name takes the configuration's.
                Assert.Single(client.Proxy.GetConfigurationById(configurations.Single(x => x.Name == "beta").Id).Repositories, x => x.Name == "Git-beta");
            }
            // The report file lives outside the test folder and is appended to by every import, so
            // only the section from the last heading is checked.
            var report = LastImport("JenkinsImportReport.html", "Begin Jenkins Import");
            Assert.Contains("<h1>alpha - Project Created</h1>", report);
            Assert.Contains("<h1>beta - Project Created</h1>", report);
            Assert.Contains("<h2>Target - Variable Created</h2>", report);
        }

        [Fact]
        public void ImportFBSCreatesProjectsRolesAndUsers()
        {
            // Web has a Subversion trigger, which yields both a repository named after the trigger
            // and a trigger. Api has neither and has only a variable.
            WriteFile("FBServerProjects.xml", @"<?xml version='1.0'?>
<ArrayOfProjectDef xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <ProjectDef>
    <Name>Web</Name>
    <Group />
    <Description>The web site</Description>
    <ProjectFile>C:\Builds\Web.fbp7</ProjectFile>
    <Triggers>
      <TriggerDef xsi:type='SubversionTrigger'>
        <Name>Trunk</Name>
        <Active>true</Active>
        <Method>HTTP</Method>
        <SvnPath>127.0.0.1/svn/web/trunk</SvnPath>
      </TriggerDef>
    </Triggers>
    <VariablesToSet>
      <VariableDef>
        <Name>Mode</Name>
        <Value>Release</Value>
      </VariableDef>
    </VariablesToSet>
  </ProjectDef>
  <ProjectDef>
    <Name>Api</Name>
    <Group />
    <Description>The service</Description>
    <VariablesToSet>
      <VariableDef>
        <Name>Port</Name>
        <Value>8080</Value>
      </VariableDef>
    </VariablesToSet>
  </ProjectDef>
</ArrayOfProjectDef>");
            WriteFile("FBRoles.xml", @"<?xml version='1.0'?>
<ArrayOfRole>
  <Role>
    <Name>Builders</Name>
    <Description>Run the builds</Description>
    <Permissions>
      <Permission>ViewProjects</Permission>
    </Permissions>
  </Role>
</ArrayOfRole>");
            // Only the first user has a role. The role membership should yield a group named after
            // the role, holding both the role and that user.
            WriteFile("FBUsers.xml", @"<?xml version='1.0'?>
<ArrayOfUser xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <User xsi:type='StandardUser'>
    <Username>bob</Username>
    <Email>bob@ci.test</Email>
    <FullName>Bob Builder</FullName>
    <Roles>
      <RoleForServers>
        <RoleName>Builders</RoleName>
      </RoleForServers>
    </Roles>
  </User>
  <User xsi:type='StandardUser'>
    <Username>carol</Username>
    <Email>carol@ci.test</Email>
    <FullName>Carol Coder</FullName>
  </User>
</ArrayOfUser>");

            var output = Programs.RunOnPort(ServiceEndpoints.Port, Programs.FBS, "/fbsprojectfolder=" + _folder, "/username=" + RunningServer.AdminUserName, "/password=" + RunningServer.AdminPassword);

            Assert.Contains("Connected to Continua as 'admin'.", output);
            using (var client = ServiceClientFactory<IConfigurationService>.CreateClient())
            {
                var configurations = client.Proxy.GetConfigurations().ToList();
                var web = client.Proxy.GetConfigurationById(configurations.Single(x => x.Name == "Web").Id, includeStages: true);
                Assert.Equal("The web site", web.Description);
                Assert.Equal("Release", web.Variables.Single(x => x.Name == "Mode").Value);
                Assert.Single(web.Repositories, x => x.Name == "Trunk");
                Assert.Single(web.Triggers);
                Assert.NotEmpty(web.Stages);
                var api = configurations.Single(x => x.Name == "Api");
                Assert.Equal("8080", api.Variables.Single(x => x.Name == "Port").Value);
            }
            using (var client = ServiceClientFactory<IMembershipService>.CreateClient())
            {
                var role = client.Proxy.GetRoles().Single(x => x.Name == "Builders");
                Assert.Equal("Run the builds", role.Description);
                Assert.Equal("carol@ci.test", client.Proxy.GetUserByUserName("carol").Email);
                var bob = client.Proxy.GetUserByUserName("bob");
                Assert.Equal("Bob Builder", bob.FullName);
                Assert.Contains(client.Proxy.GetGroups(), x => x.Roles.Any(r => r.Id == role.Id) && x.Members.Any(m => m.Id == bob.Id));
            }
            var report = LastImport("FBSImportReport.html", "Begin FinalBuilder Server Import");
            Assert.Contains("<h1>Web - Project Created</h1>", report);
            Assert.Contains("<h2>Trunk - Subversion Repository Created</h2>", report);
            Assert.Contains("<h1>Api - Project Created</h1>", report);
            Assert.Contains("<p>Created role 'Builders'.</p>", report);
            Assert.Contains("<p>Created user 'bob'.</p>", report);
            Assert.Contains("<p>Created user 'carol'.</p>", report);
            Assert.Contains("<p>Created group 'Builders'.</p>", report);
        }

        [Theory]
        [InlineData(Programs.Jenkins, "/jenkinsfolder")]
        [InlineData(Programs.FBS, "/fbsprojectfolder")]
        public void AWrongPasswordEndsTheImport(string program, string folderSwitch)
        {
            // The folder exists and is empty, so the login failure is the first error met and the
            // last line printed.
            var output = Programs.RunOnPort(ServiceEndpoints.Port, program, folderSwitch + "=" + _folder, "/username=" + RunningServer.AdminUserName, "/password=wrong");

            Assert.Equal("Unable to log in to Continua as 'admin'. Please check the username and password.", output.Last());
        }

        private void WriteFile(string path, string text)
        {
            var file = Path.Combine(_folder, path);
            // Creates subfolders such as jobs/alpha before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        // The importers add to their report; this is the part the last import wrote.
        private static string LastImport(string report, string heading)
        {
            // If the heading is missing, LastIndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException. That fails the test instead of matching an older
            // section.
            var text = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", report));
            return text.Substring(text.LastIndexOf(heading, StringComparison.Ordinal));
        }
    }
}
