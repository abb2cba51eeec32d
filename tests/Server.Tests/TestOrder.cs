using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// Each test class's console server takes the tests' ports, so the classes run one after another, those that start
// no console server first: on Mono, the WCF calls of a console server's tests leave a completed transaction scope on
// the test thread, under which the database tests' connections no longer open.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Server.Tests.ConsoleServerClassesLast", "Server.Tests")]

namespace Server.Tests
{
    public class ConsoleServerClassesLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => StartsConsoleServer(c) ? 1 : 0).ToList();
        }

        private static bool StartsConsoleServer(ITestCollection collection)
        {
            var type = typeof(ConsoleServer).Assembly.GetType(collection.DisplayName.Replace("Test collection for ", string.Empty));
            return type != null && (typeof(IClassFixture<ConsoleServer>).IsAssignableFrom(type) || typeof(IClassFixture<ServerWithNotificationPlugIns>).IsAssignableFrom(type)
                || typeof(IClassFixture<WindowsConsoleServer>).IsAssignableFrom(type));
        }
    }
}
