/*
 * Calls Program.Main with one of -i, -o and -p missing each time, and checks that the usage text
 * is printed and that nothing marked stageII is.
 */
namespace CoreNXOpenTranslator.Tests
{
    using System;
    using System.IO;
    using Selmevex.Core.Component.Cad.Implementation.Formats;
    using Xunit;

    public class StartTests
    {
        [Theory]
        [InlineData("-o", "work", "-p", "nx")]
        [InlineData("-i", "part.prt", "-p", "nx")]
        [InlineData("-i", "part.prt", "-o", "work")]
        public void MissingArgumentPrintsUsageAndStartsNothing(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output goes to a StringWriter and is restored in finally, even if Main
            // throws.
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Usage: CoreNXOpenTranslator -i", output.ToString());
            Assert.DoesNotContain("stageII", output.ToString());
        }
    }
}
