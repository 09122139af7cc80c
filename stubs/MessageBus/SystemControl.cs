// Stand-in for the message-bus library: holds one connection to the RabbitMQ broker on this
// machine, with the default guest login.
namespace NationalInstruments.Skyline.MessageBus
{
    using RabbitMQ.Client;

    public static class SystemControl
    {
        internal static IConnection Connection { get; private set; }

        public static void Initialize()
        {
            Connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        }

        public static void Shutdown()
        {
            Connection.Close();
        }
    }
}
