/*
 * Prints every message the consumer receives from the message bus to the console, and lets the
 * user change the filtering by typing commands while it runs. Main initializes SystemControl and
 * builds the logger from the command-line arguments. Run then binds a consumer that delivers to
 * HandleMessage and reads commands until "quit" or end of input. HandleMessage drops heartbeats,
 * names outside the include prefixes and names inside the exclude prefixes, then prints a
 * separator, timestamp, name and body length. FormatOutput then prints an error, formatted JSON or
 * the content type. The command loop and the handler share the prefix lists and the heartbeat
 * flag.
 */
namespace NationalInstruments.Skyline.RawMessageLogger
{
    using Newtonsoft.Json;
    using NationalInstruments.Skyline.MessageBus;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;

    internal class RawMessageLogger
    {
        /// <summary>
        /// HandleMessage compares message names to this exactly, not as a prefix, and the hb and
        /// nohb confirmations print it.
        /// </summary>
        private const string HeartbeatMessageName = "SvcMgrHeartbeatBroadcast";

        public static void Main(string[] args)
        {
            // SystemControl is initialized before the logger is built and shut down only after Run
            // returns, that is, after "quit" or the end of input.
            SystemControl.Initialize();
            var logger = new RawMessageLogger(args);
            logger.Run();
            SystemControl.Shutdown();
        }

        // The typed commands change these lists while HandleMessage reads them on the bus's thread.
        private readonly ConcurrentQueue<string> _excludedMessages = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _includedMessages = new ConcurrentQueue<string>();
        /// <summary>
        /// True hides heartbeats; the arguments set it first and the "hb" and "nohb" commands flip
        /// it at run time.
        /// </summary>
        private bool _noHeartBeatMessages;
        /// <summary>
        /// FormatOutput skips these header keys when it lists octet-stream headers; a key must
        /// match exactly, including case, under the default string comparer.
        /// </summary>
        private readonly HashSet<string> _ignoreProperties;

        private RawMessageLogger(string[] args)
        {
            // Heartbeats stay hidden unless one argument is exactly "-hb", so "-HB" or "--hb"
            // leave them hidden.
            _noHeartBeatMessages = !args.Contains("-hb");
            foreach (var arg in args)
            {
                // The prefix is everything after the equals sign, so "--exclude=Svc" adds "Svc".
                // "--include=" adds an empty prefix, which StartsWith matches for every name.
                if (arg.StartsWith("--exclude=", StringComparison.Ordinal))
                {
                    _excludedMessages.Enqueue(arg.Substring("--exclude=".Length));
                }
                else if (arg.StartsWith("--include=", StringComparison.Ordinal))
                {
                    _includedMessages.Enqueue(arg.Substring("--include=".Length));
                }
            }

            _ignoreProperties = new HashSet<string>
            {
                "ConsumerTag",
                "DeliveryTag",
                "ErrorCode",
                "ErrorInfo",
                "IgnoreResponse",
                "MessageId",
                "Origin",
                "Persistent",
                "ReplyTo",
                "User"
            };
        }

        /// <summary>
        /// Reports the active filters, then has the consumer deliver to HandleMessage while the
        /// command loop runs on the calling thread.
        /// </summary>
        private void Run()
        {
            if (_noHeartBeatMessages)
            {
                Console.WriteLine("Heartbeat messages are being ignored. To display pass '-hb'");
            }

            if (_includedMessages.Any())
            {
                Console.WriteLine("Including only message names starting with: " + string.Join(" | ", _includedMessages));
            }

            if (_excludedMessages.Any())
            {
                Console.WriteLine("Excluding any message names starting with: " + string.Join(" | ", _excludedMessages));
            }

            // A new GUID makes this name differ on each run.
            var builder = new AmqpConsumerBuilder(
                "RawMessageLogger_" + Guid.NewGuid(),
                HandleMessage)
            {
                PrefetchQueueDepth = 1000
            };

            using (var consumer = new AmqpConsumer( builder ))
            {
                // This is the only binding registered, and it is added before handling starts; as
                // an AMQP topic pattern, "#" matches any routing key.
                consumer.RegisterBinding("#");
                consumer.StartHandlingMessages();

                while (true)
                {
                    Console.WriteLine("Type 'quit' to exit, 'help' for other commands...");
                    var input = Console.ReadLine();
                    // ReadLine returns null when standard input is closed or redirected to its
                    // end. The loop then exits as it does on "quit".
                    if (input is null)
                    {
                        break;
                    }
                    
                    // quit, hb and nohb ignore case, but the i= and e= checks below are ordinal,
                    // so "I=Foo" falls through to the help text.
                    if (input.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (input.Equals("hb", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Heartbeat messages ({0}) are now logged", HeartbeatMessageName);
                        _noHeartBeatMessages = false;
                        continue;
                    }

                    if (input.Equals("nohb", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Heartbeat messages ({0}) are now ignored", HeartbeatMessageName);
                        _noHeartBeatMessages = true;
                        continue;
                    }

                    // The rest of the line is trimmed, so "i=Svc" adds "Svc" while "i=" or "i=   "
                    // clears all includes. Prefixes accumulate, and a repeated prefix is queued
                    // again.
                    if (input.StartsWith("i=", StringComparison.Ordinal))
                    {
                        var include = input.Substring("i=".Length).Trim();
                        if (include.Length > 0)
                        {
                            _includedMessages.Enqueue(include);
                            Console.WriteLine("Including only message names starting with: " + string.Join(" | ", _includedMessages));
                        }
                        else
                        {
                            Console.WriteLine("Clearing explicit includes, previously: " + string.Join(" | ", _includedMessages));
                            _includedMessages.Clear();
                        }

                        continue;
                    }

                    // Works as i= does, but on the exclude list: nonblank text adds a prefix and
                    // blank text clears the list.
                    if (input.StartsWith("e=", StringComparison.Ordinal))
                    {
                        var exclude = input.Substring("e=".Length).Trim();
                        if (exclude.Length > 0)
                        {
                            _excludedMessages.Enqueue(exclude);
                            Console.WriteLine("Excluding any message names starting with: " + string.Join(" | ", _excludedMessages));
                        }
                        else
                        {
                            Console.WriteLine("Clearing explicit excludes, previously: " + string.Join(" | ", _excludedMessages));
                            _excludedMessages.Clear();
                        }

                        continue;
                    }

                    // Show command help any unknown commands.
                    Console.WriteLine();
                    Console.WriteLine("Commands:");
                    Console.WriteLine("  help       - show usage");
                    Console.WriteLine("  hb         - log heartbeat messages");
                    Console.WriteLine("  nohb       - ignore heartbeat messages");
                    Console.WriteLine("  i=[prefix] - add prefix to the list of message names to include (omit prefix to clear includes)");
                    Console.WriteLine("  e=[prefix] - add prefix to the list of message names to exclude (omit prefix to clear excludes)");
                    Console.WriteLine("  quit - quit");
                    if (_includedMessages.Any())
                    {
                        Console.WriteLine("Including only message names starting with: " + string.Join(" | ", _includedMessages));
                    }

                    if (_excludedMessages.Any())
                    {
                        Console.WriteLine("Excluding any message names starting with: " + string.Join(" | ", _excludedMessages));
                    }

                    Console.WriteLine();
                }

                // Stops delivery to HandleMessage before the using block disposes the consumer.
                consumer.StopHandlingMessages();
            }
        }

        /// <summary>
        /// Runs once for each delivered message, checking heartbeat, then include, then exclude, so
        /// an exclude wins. With include "Foo" and exclude "FooBar", "FooX" is printed, "FooBarX"
        /// is dropped and "Bar" fails the include check.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void HandleMessage(GenericMessage message)
        {
            if (_noHeartBeatMessages && message.MessageName == HeartbeatMessageName)
            {
                return;
            }

            // When the include list is empty every name passes; otherwise the name must start with
            // at least one include prefix, compared ordinally and so case-sensitively.
            if (_includedMessages.Any() && !_includedMessages.Any(n => message.MessageName.StartsWith(n, StringComparison.Ordinal)))
            {
                return;
            }

            if (_excludedMessages.Any() && _excludedMessages.Any(n => message.MessageName.StartsWith(n, StringComparison.Ordinal)))
            {
                return;
            }

            Console.WriteLine("------------------------------------------------------------------");
            // A "Timestamp" header property is preferred; when it is absent, the message's own
            // Timestamp is written in the round-trip "o" format.
            message.Header.Properties.TryGetValue("Timestamp", out var messageTimestamp);
            messageTimestamp = messageTimestamp ?? message.Timestamp.ToString("o");

            Console.WriteLine("{0}  '{1}'", messageTimestamp, message.MessageName);
            // This is the raw byte count, printed for every content type, even those whose body
            // FormatOutput leaves out.
            Console.WriteLine("Body Length: {0}", message.BodyBytes.Length);
            FormatOutput(message);
        }

        /// <summary>
        /// Called only for messages that passed the filters; what it prints depends on the error
        /// state and then on the content type.
        /// </summary>
        private void FormatOutput(GenericMessage message)
        {
            // A message with an error prints only the error, with no headers or body.
            if (message.HasError)
            {
                Console.WriteLine($"Error: {message.Error}");
                return;
            }

            switch (message.ContentType)
            {
                // JSON bodies print without headers, and an empty body prints nothing more.
                case "application/json":
                {
                    var body = Encoding.UTF8.GetString(message.BodyBytes);
                    if (!string.IsNullOrEmpty(body))
                    {
                        Console.WriteLine(FormatJson(body));
                    }

                    break;
                }
                // The body is decoded as UTF-8 and handed to the JSON formatter, so an
                // octet-stream body is expected to hold JSON text; other text is printed as is.
                case "application/octet-stream":
                {
                    // Every header property except those in _ignoreProperties is printed before
                    // the body, so an empty body leaves only the header lines.
                    foreach (var header in message.Header.Properties)
                    {
                        if (_ignoreProperties.Contains(header.Key))
                        {
                            continue;
                        }

                        Console.WriteLine(header.Key + ": " + header.Value);
                    }

                    if (message.BodyBytes.Length > 0)
                    {
                        var body = Encoding.UTF8.GetString(message.BodyBytes);
                        if (!string.IsNullOrEmpty(body))
                        {
                            Console.WriteLine(FormatJson(body));
                        }
                    }

                    break;
                }
                // Any other content type prints only its name, with neither headers nor body.
                default:
                {
                    Console.WriteLine("ContentType: {0}", message.ContentType);
                    break;
                }
            }
        }

        /// <summary>
        /// Parses the text and serializes it again with indentation, so a one-line body such as
        /// {"a":1} is printed across several lines.
        /// </summary>
        private static string FormatJson(string json)
        {
            try
            {
                dynamic parsedJson = JsonConvert.DeserializeObject(json);
                return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch (JsonException)
            {
                // A body that is not JSON is printed as it was decoded.
                return json;
            }
        }
    }
}
