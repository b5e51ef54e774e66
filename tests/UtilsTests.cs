using Utils;
using Xunit;

namespace welveTo.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void BiDictionary_IndexersKeepBothDirections()
        {
            var d = new BiDictionary<int, string>();
            d.Add(1, "a");
            d.Forward[1] = "b";         // the key gets a new value
            d.Reverse["c"] = 2;         // a new pair from the other side
            d.Reverse["b"] = 3;         // the value moves to another key
            Assert.Equal(0, d.Reverse["a"]);
            Assert.Equal("c", d.Forward[2]);
            Assert.Null(d.Forward[1]);
            Assert.Equal(3, d.Reverse["b"]);
            Assert.True(d.Remove(3));
            Assert.Equal(0, d.Reverse["b"]);
            Assert.Equal(2, Assert.Single(d).Key);
        }
    }
}
