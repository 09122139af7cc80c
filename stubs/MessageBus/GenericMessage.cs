// Stand-in for the message-bus library: one message as delivered by the broker.
namespace NationalInstruments.Skyline.MessageBus
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using RabbitMQ.Client.Events;

    public class GenericMessage
    {
        internal GenericMessage(BasicDeliverEventArgs delivery)
        {
            var properties = delivery.BasicProperties;
            MessageName = delivery.RoutingKey;
            foreach (var header in properties.Headers ?? new Dictionary<string, object>())
            {
                Header.Properties[header.Key] = header.Value is byte[] text ? Encoding.UTF8.GetString(text) : Convert.ToString(header.Value);
            }

            Timestamp = properties.IsTimestampPresent()
                ? DateTimeOffset.FromUnixTimeSeconds(properties.Timestamp.UnixTime).UtcDateTime
                : DateTime.UtcNow;
            BodyBytes = delivery.Body.ToArray();
            ContentType = properties.ContentType;
            HasError = Header.Properties.TryGetValue("ErrorCode", out var errorCode) && errorCode != "0";
            Header.Properties.TryGetValue("ErrorInfo", out var error);
            Error = error;
        }

        public string MessageName { get; }

        public MessageHeader Header { get; } = new MessageHeader();

        public DateTime Timestamp { get; }

        public byte[] BodyBytes { get; }

        public string ContentType { get; }

        public bool HasError { get; }

        public string Error { get; }
    }

    public class MessageHeader
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}
