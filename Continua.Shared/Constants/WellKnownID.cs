/*
 * Fixed ids of the built-in users, roles, groups and application securable, sorted into nested
 * static classes, plus int codes for the user, group and role entity kinds. Each Guid is parsed
 * from its literal when its nested class is first initialised, so every run sees the same values.
 */
using System;

namespace Continua.Shared.Constants
{
    /// <summary>
    /// Ids of the entities every installation has.
    /// </summary>
    public static class WellKnownID
    {
        /// <summary>
        /// User.Guest and Role.Guest hold different Guids, so the nested class name is needed to
        /// pick the right one.
        /// </summary>
        public static class User
        {
            /// <summary>
            /// Guid can't be a const, so these are static readonly, which means they can't serve as
            /// switch case labels or attribute arguments.
            /// </summary>
            public static readonly Guid Guest = new Guid("6fa676c2-474d-49da-a617-6712d02ac1de");
            public static readonly Guid System = new Guid("a90186a9-546e-4c75-b9c1-be27dbd64a44");
            public static readonly Guid Anonymous = new Guid("b0479537-4c5d-425d-ab59-8583b2f1acfc");
        }

        /// <summary>
        /// Twelve role ids. The Group class below holds twelve ids with similar names, but none of
        /// its Guids repeat one of these.
        /// </summary>
        public static class Role
        {
            public static readonly Guid User = new Guid("a1d4509e-8cb7-42d3-9987-bdb50b13d98a");
            public static readonly Guid SystemAdministrator = new Guid("4ad1550b-98c7-481d-ac5d-5bb315de3797");
            public static readonly Guid ProjectAdministrator = new Guid("407bca76-555e-4e09-9fd6-d55a8565670e");
            public static readonly Guid ProjectEditor = new Guid("7c35f348-585c-43c6-9bbc-6be303555078");
            public static readonly Guid Guest = new Guid("e1f25406-420b-47d8-bda9-9c16c442ba85");
            public static readonly Guid CIAdministrator = new Guid("ed444c74-b9c2-439b-8c4d-6ac2b668f53d");
            public static readonly Guid ConfigurationAdministrator = new Guid("349fff5b-784d-48b3-b636-30295e40956a");
            public static readonly Guid ConfigurationEditor = new Guid("f32ff5aa-b019-4171-81b7-a3cc4e4e09e0");
            public static readonly Guid AgentAdministrator = new Guid("b6eacdd3-cf23-435d-b746-2a25cfd107d6");
            public static readonly Guid BuildContributor = new Guid("395f3d04-f125-4471-8177-45bd84468d02");
            public static readonly Guid BuildViewer = new Guid("d6d98a28-3e75-4cb7-8502-7f2e8774a69f");
            public static readonly Guid BuildPromoter = new Guid("c4a69a23-39e0-4847-a778-71d018cd7292");
        }

        public static class Group
        {
            public static readonly Guid RegisteredUsers = new Guid("f041bec9-a12d-4ed4-bb91-6022baadb4a3");
            public static readonly Guid SystemAdministrators = new Guid("64fa2adb-0e38-4c4b-b748-42d5be563c57");
            /// <summary>
            /// The underscore is part of the member name and must be written as it stands.
            /// </summary>
            public static readonly Guid Ldap_Administrators = new Guid("15cee8c2-f8be-4f74-bc3b-8c8084d72e47");
            public static readonly Guid ProjectAdministrators = new Guid("c2eba021-9952-47e5-8fb9-4556b2e5424b");
            public static readonly Guid ProjectEditors = new Guid("bed06c3c-96a6-4f73-8a6a-cc95d3c0757b");
            public static readonly Guid CIAdministrators = new Guid("f4602c30-93c8-4e74-b1bc-76e89cc145bd");
            public static readonly Guid ConfigurationAdministrators = new Guid("bc88ee94-2f5f-40d2-b83f-8836bd745ee5");
            public static readonly Guid ConfigurationEditors = new Guid("62f261b6-c838-4298-8101-8267f65e8b39");
            public static readonly Guid AgentAdministrators = new Guid("1940c724-6435-4d69-afbc-581befbde519");
            public static readonly Guid BuildContributors = new Guid("067d0ecc-27bb-42c1-a5f1-9c50122874d7");
            public static readonly Guid BuildViewers = new Guid("19112bf7-b31a-4c38-828e-45c2a944f79e");
            public static readonly Guid BuildPromoters = new Guid("ab2b64ed-8ed6-47b5-a372-d8c50644c003");
        }

        public static class Application
        {
            public static readonly Guid Securable = new Guid("b080e220-b3d1-48b9-9cda-9d5a18768987");
        }

        /// <summary>
        /// Entity type ids of the core security entities.
        /// </summary>
        public static class EntityKind
        {
            /// <summary>
            /// Unlike the Guids, these are const ints, so their values are copied into calling
            /// assemblies at compile time, and changing one means rebuilding those assemblies.
            /// </summary>
            public const int User = 1001;
            public const int Group = 1002;
            public const int Role = 1003;
        }
    }
}
