using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCollectionOrderer("BetterArmory.Tests.ByName", "BetterArmory.Tests")]
[assembly: TestCaseOrderer("BetterArmory.Tests.ByName", "BetterArmory.Tests")]

namespace BetterArmory.Tests
{
    // The plug-in is loaded once per test process and the tests share its world, so they run in one fixed order
    // (by class, then by name) and a run repeats the last one.
    public sealed class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, System.StringComparer.Ordinal);

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.TestClass.Class.Name + "." + c.TestMethod.Method.Name, System.StringComparer.Ordinal);
    }
}
