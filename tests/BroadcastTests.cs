using System;
using System.Linq;
using Xunit;

namespace Warden.Tests
{
    public class BroadcastTests : HostTest
    {
        [Fact]
        public void SetAndGetMessages()
        {
            Assert.Equal("OK messages=1", Reply("wardenbr.setmessages [{\"Text\":\"hi\",\"IntervalMins\":5}]"));
            Assert.Contains("\"Text\":\"hi\"", Reply("wardenbr.getmessages"));
        }
    }
}
