using System;

namespace quadavan.Tests.Application.Regions
{
    /// <summary>Names the tests' records uniquely, so runs on the same database don't meet each other's data.</summary>
    public abstract class RegionsGroupTestBase : ApplicationTestBase
    {
        protected static string NewName(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
