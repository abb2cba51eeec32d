using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Continua.Common.Services.Contracts;
using Continua.Shared.WCF.Client;
using Xunit;

namespace Contracts.Tests
{
	public class DataContractTests
	{
		// The web, the importers and the server exchange these types; one that the serializer
		// cannot describe fails only when the operation is first called. Only the types of this
		// assembly are checked here (the plug-in descriptions belong to Continua.API).
		[Fact]
		public void EveryOperationsArgumentsAndResultsAreDataContracts()
		{
			var exporter = new XsdDataContractExporter();
			var failures = (from contract in typeof(ICoreService).Assembly.GetTypes()
							where contract.IsInterface && contract.IsDefined(typeof(ServiceContractAttribute), false)
							from operation in contract.GetMethods()
							from type in operation.GetParameters().Select(p => p.ParameterType).Concat(new[] { operation.ReturnType })
							let dataType = type.IsByRef ? type.GetElementType() : type
							where dataType != typeof(void) && dataType != typeof(Stream)
							let error = Export(exporter, dataType)
							where error != null
							select contract.Name + "." + operation.Name + ": " + error).Distinct().ToList();

			Assert.True(failures.Count == 0, string.Join("\n", failures));
		}

		// Operations are told apart by name, so an overload needs a Name of its own.
		[Fact]
		public void NoTwoOperationsOfAContractShareAName()
		{
			var clashes = from contract in ServiceEndpoints.Contracts
						  from name in contract.GetMethods().Select(m => m.GetCustomAttribute<OperationContractAttribute>().Name ?? m.Name)
						  group name by contract.Name + "." + name into operations
						  where operations.Count() > 1
						  select operations.Key;

			Assert.Empty(clashes);
		}

		private static string Export(XsdDataContractExporter exporter, Type type)
		{
			try
			{
				exporter.Export(type);
				return null;
			}
			catch (InvalidDataContractException e)
			{
				var invalidType = Regex.Match(e.Message, "Type '([^']+)'").Groups[1].Value;
				return typeof(ICoreService).Assembly.GetType(invalidType) != null ? e.Message : null;
			}
		}
	}
}
