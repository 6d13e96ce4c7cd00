using System;
using System.Configuration;
using pub;
using Xunit;

namespace pub.Tests
{
    public class UtilTests
    {
        [Fact]
        public void Map_put_get()
        {
            Map m = new Map();
            m.put("a", 1);
            Assert.Equal(1, (int)m.get("a"));
            
        }
    }
}
