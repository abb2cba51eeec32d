// Stand-in for the server core: the unit test service. The builds this server runs record no unit tests (their
// results list none), so every unit test a caller names is one its build does not have.
using System;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.ServerCore.EventHandlers;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	public partial class UnitTestService : IUnitTestService
	{
		private readonly BuildServerData _data;

		public UnitTestService(IDatabaseFactory databaseFactory)
		{
			_data = databaseFactory.Store.Builds;
		}

		public void ShelveUnitTest(ShelveUnitTestDTO shelveDetails)
		{
			throw Missing(shelveDetails.BuildId, shelveDetails.Assembly, shelveDetails.Namespace, shelveDetails.Fixture);
		}

		public bool UnShelveUnitTest(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId)
		{
			throw Missing(buildId, assembly, testNamespace, fixture);
		}

		public ShelveFor UnitTestShelvedFor(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId)
		{
			throw Missing(buildId, assembly, testNamespace, fixture);
		}

		public UnitTestShelveDTO GetShelveInfo(Guid? configurationId, string assembly, string testNamespace, string fixture, int buildId)
		{
			throw Missing(buildId, assembly, testNamespace, fixture);
		}

		public UnitTestMessageDTO GetErrorMessageForUnitTest(Guid unitTestId)
		{
			throw ServiceHelpers.Missing("unit test", unitTestId);
		}

		/// <summary>
		/// The build must exist; the unit test it is asked about never does.
		/// </summary>
		private Exception Missing(int buildId, string assembly, string testNamespace, string fixture)
		{
			var build = _data.Build(buildId);
			return ServiceHelpers.Missing("unit test", $"{assembly}/{testNamespace}/{fixture} of build {build.Id}");
		}
	}
}
