namespace NationalInstruments.Skyline.RawMessageLogger.Tests
{
    using System.Text.RegularExpressions;
    using Xunit;

    public class RawMessageLoggerTests
    {
        [Fact]
        public void LogsEachPublishedMessageUntilQuit()
        {
            using (var logger = new LoggerProcess())
            {
                LoggerProcess.Publish("Orders.Created", "{\"id\":1}");
                LoggerProcess.Publish("Orders.Shipped", "{\"id\":1,\"by\":\"air\"}");
                var output = logger.WaitFor("\"by\": \"air\"\n}\n");
                Assert.Contains("  'Orders.Created'\nBody Length: 8\n{\n  \"id\": 1\n}\n", output);
                Assert.Contains("  'Orders.Shipped'\nBody Length: 19\n{\n  \"id\": 1,\n", output);
                logger.Input.WriteLine("quit");
                Assert.Equal(0, logger.WaitForExit());
            }
        }

        [Fact]
        public void ExitsWhenInputEnds()
        {
            using (var logger = new LoggerProcess())
            {
                logger.Input.Close();
                Assert.Equal(0, logger.WaitForExit());
                Assert.Single(Regex.Matches(logger.Output, Regex.Escape(LoggerProcess.Prompt)));
            }
        }
    }
}
