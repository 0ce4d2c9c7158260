/*
 * Checks that the clone service, run together with the JSON serializer, copies a nested list into
 * a new instance and keeps its int element type.
 */
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.services;
using welvanix.core.framework.services.clone;
using welvanix.core.framework.services.serialization;
using Xunit;

namespace Backend.Tests.p009
{
    public class CloneServiceTests
    {
        [Fact]
        public void CloneIsDeepAndKeepsValueTypes()
        {
            var serviceManager = new ServiceManager(new JsonObjectSerializerService(), new CloneService());
            serviceManager.RunServices(RunLevel.Run);
            var original = new Dictionary<string, object> { { "list", new List<int> { 1, 2 } } };

            var clone = serviceManager.GetFeature<IClone>().CloneObject(original);

            // NotSame shows a deep copy; Equal against a List<int> shows the elements came back as
            // ints.
            Assert.NotSame(original["list"], clone["list"]);
            Assert.Equal(new List<int> { 1, 2 }, clone["list"]);
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}
