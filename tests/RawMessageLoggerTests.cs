/*
 * Tests the logger end to end: each test starts it as its own process, publishes to the broker,
 * types commands on its input and checks the printed text. Tests publish and wait for a later
 * message as a marker before checking how earlier ones were shown or skipped.
 */
namespace NationalInstruments.Skyline.RawMessageLogger.Tests
{
    using System.Collections.Generic;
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
                // Body Length counts raw body bytes while the JSON is printed re-indented:
                // {"id":1} is 8 bytes and {"id":1,"by":"air"} is 19.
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
                // Closing stdin ends the logger's input; it must exit with 0 and print the prompt
                // only once.
                logger.Input.Close();
                Assert.Equal(0, logger.WaitForExit());
                Assert.Single(Regex.Matches(logger.Output, Regex.Escape(LoggerProcess.Prompt)));
            }
        }

        [Fact]
        public void FormatsEachMessageByContentTypeAndError()
        {
            using (var logger = new LoggerProcess())
            {
                // Under the default JSON type neither header is printed; under octet-stream Kept
                // is shown but Origin is not.
                var headers = new Dictionary<string, object> { ["Origin"] = "Ignored", ["Kept"] = "Shown" };
                LoggerProcess.Publish("Json", "{\"a\":1}", headers: headers);
                LoggerProcess.Publish("Octet", "{\"b\":2}", "application/octet-stream", headers);
                // An octet-stream body is pretty-printed when it parses as JSON, as Octet shows,
                // and printed as is otherwise.
                LoggerProcess.Publish("Plain", "not json", "application/octet-stream");
                // A Timestamp header's value leads the name line, and text/plain, unlike
                // octet-stream, gets a ContentType line.
                LoggerProcess.Publish("Text", "hi", "text/plain", new Dictionary<string, object> { ["Timestamp"] = "Noon" });
                // A nonzero ErrorCode prints ErrorInfo as an Error line in place of the body;
                // EndsWith shows that nothing follows it.
                LoggerProcess.Publish("Failed", "{\"c\":3}", headers: new Dictionary<string, object> { ["ErrorCode"] = "7", ["ErrorInfo"] = "Broken" });
                var output = logger.WaitFor("'Failed'\nBody Length: 7\n");
                Assert.Contains("'Json'\nBody Length: 7\n{\n  \"a\": 1\n}\n---", output);
                Assert.Contains("'Octet'\nBody Length: 7\nKept: Shown\n{\n  \"b\": 2\n}\n---", output);
                Assert.Contains("'Plain'\nBody Length: 8\nnot json\n---", output);
                Assert.Contains("\nNoon  'Text'\nBody Length: 2\nContentType: text/plain\n---", output);
                Assert.EndsWith("'Failed'\nBody Length: 7\nError: Broken\n", logger.WaitFor("Error: Broken\n"));
            }
        }

        [Fact]
        public void HidesHeartbeatsUnlessAsked()
        {
            using (var logger = new LoggerProcess())
            {
                // Only the exact heartbeat name is hidden by default; the X-suffixed name is
                // logged and serves as the marker.
                LoggerProcess.Publish("SvcMgrHeartbeatBroadcast", "{}");
                LoggerProcess.Publish("SvcMgrHeartbeatBroadcastX", "{}");
                logger.WaitFor("'SvcMgrHeartbeatBroadcastX'");
                logger.Input.WriteLine("hb");
                logger.WaitFor("are now logged");
                LoggerProcess.Publish("SvcMgrHeartbeatBroadcast", "{}");
                // The closing quote in the pattern keeps the X-suffixed line from matching.
                logger.WaitFor("'SvcMgrHeartbeatBroadcast'");
                logger.Input.WriteLine("nohb");
                logger.WaitFor("are now ignored");
                LoggerProcess.Publish("SvcMgrHeartbeatBroadcast", "{}");
                LoggerProcess.Publish("Marker", "{}");
                // Of the heartbeats published with logging off, on, then off again, only the
                // middle one is logged.
                Assert.Single(Regex.Matches(logger.WaitFor("'Marker'"), "'SvcMgrHeartbeatBroadcast'"));
            }

            // The -hb option starts the logger with heartbeats shown.
            using (var logger = new LoggerProcess("-hb"))
            {
                LoggerProcess.Publish("SvcMgrHeartbeatBroadcast", "{}");
                logger.WaitFor("'SvcMgrHeartbeatBroadcast'");
            }
        }

        [Fact]
        public void FiltersNamesByPrefix()
        {
            // Excludes outrank includes: Orders.Secret matches both prefixes and is dropped, while
            // Stock.Low matches no include.
            using (var logger = new LoggerProcess("--include=Orders.", "--exclude=Orders.Secret"))
            {
                LoggerProcess.Publish("Orders.Secret", "{}");
                LoggerProcess.Publish("Stock.Low", "{}");
                LoggerProcess.Publish("Orders.Created", "{}");
                logger.WaitFor("'Orders.Created'");
                // The value is trimmed, and e= adds to the excludes rather than replacing them, as
                // the printed list shows.
                logger.Input.WriteLine("i= Stock. ");
                logger.Input.WriteLine("e=Orders.Created");
                logger.WaitFor("Excluding any message names starting with: Orders.Secret | Orders.Created\n");
                LoggerProcess.Publish("Orders.Created", "{}");
                LoggerProcess.Publish("Stock.Low", "{}");
                logger.WaitFor("'Stock.Low'");
                // An empty value clears the list, so afterwards Orders.Secret and Anything are
                // both logged.
                logger.Input.WriteLine("i=");
                logger.Input.WriteLine("e=");
                logger.WaitFor("Clearing explicit excludes, previously: Orders.Secret | Orders.Created\n");
                LoggerProcess.Publish("Orders.Secret", "{}");
                LoggerProcess.Publish("Anything", "{}");
                var output = logger.WaitFor("'Anything'");
                Assert.Single(Regex.Matches(output, "'Orders.Secret'"));
                Assert.Single(Regex.Matches(output, "'Orders.Created'"));
                Assert.Single(Regex.Matches(output, "'Stock.Low'"));
            }
        }

        [Fact]
        public void PrintsCommandsAndFiltersOnHelp()
        {
            using (var logger = new LoggerProcess("--include=Orders.", "--exclude=Orders.Secret"))
            {
                logger.Input.WriteLine("help");
                // Help lists the commands from help to quit, then the current include and exclude
                // prefixes and a blank line.
                var output = logger.WaitFor("  quit - quit\nIncluding only message names starting with: Orders.\nExcluding any message names starting with: Orders.Secret\n\n");
                Assert.Contains("Commands:\n  help       - show usage\n  hb ", output);
            }
        }
    }
}
