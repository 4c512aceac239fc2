namespace CoreNXOpenTranslator.Tests
{
    using Xunit;
    using Xunit.Abstractions;

    public class TryTests
    {
        readonly ITestOutputHelper output;

        public TryTests(ITestOutputHelper output) => this.output = output;

        [Fact]
        public void Try()
        {
            var c = Conversion.Run("single/bracket.prt");
            output.WriteLine(c.WorkFolder);
            output.WriteLine(c.Log);
            Assert.True(c.Succeeded);
        }
    }
}
