// Stand-in for the message-bus library: names a consumer and the handler of its messages.
namespace NationalInstruments.Skyline.MessageBus
{
    using System;

    public class AmqpConsumerBuilder
    {
        public AmqpConsumerBuilder(string name, Action<GenericMessage> handler)
        {
            Name = name;
            Handler = handler;
        }

        internal string Name { get; }

        internal Action<GenericMessage> Handler { get; }

        public ushort PrefetchQueueDepth { get; set; }
    }
}
