using Xunit;

namespace WGear.Tests
{
    public class MakeUpTests
    {
        [Fact]
        public void Placeholder() { }
    }
}
