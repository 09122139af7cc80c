// Stand-in for the message-bus library: an exclusive, auto-deleted queue named by the consumer,
// bound to the broker's topic exchange amq.topic, whose deliveries go to the handler.
namespace NationalInstruments.Skyline.MessageBus
{
    using System;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Events;

    public class AmqpConsumer : IDisposable
    {
        private readonly AmqpConsumerBuilder _builder;
        private readonly IModel _channel;
        private string _consumerTag;

        public AmqpConsumer(AmqpConsumerBuilder builder)
        {
            _builder = builder;
            _channel = SystemControl.Connection.CreateModel();
            _channel.QueueDeclare(builder.Name, durable: false, exclusive: true, autoDelete: true);
            _channel.BasicQos(0, builder.PrefetchQueueDepth, false);
        }

        public void RegisterBinding(string routingKey)
        {
            _channel.QueueBind(_builder.Name, "amq.topic", routingKey);
        }

        public void StartHandlingMessages()
        {
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, delivery) =>
            {
                _builder.Handler(new GenericMessage(delivery));
                _channel.BasicAck(delivery.DeliveryTag, false);
            };
            _consumerTag = _channel.BasicConsume(_builder.Name, false, consumer);
        }

        public void StopHandlingMessages()
        {
            _channel.BasicCancel(_consumerTag);
        }

        public void Dispose()
        {
            _channel.Close();
        }
    }
}
