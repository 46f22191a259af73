using System;
using System.ServiceModel;
using Sollador.DataSpider.Service;
using Xunit;

namespace Sollador.DataSpider.Service.Tests
{
    public class AppFabricTriggerServiceTest
    {
        private const String Namespace = "sollador-test";

        [Fact]
        public void ExecuteWithoutTriggerThrowsEndpointNotFound()
        {
            AppFabricTriggerService service = new AppFabricTriggerService(Namespace, "no-trigger", "owner", "secret");
            service.SendRetryTimes = 1;
            Assert.Throws<EndpointNotFoundException>(() => service.Execute());
        }
    }
}
