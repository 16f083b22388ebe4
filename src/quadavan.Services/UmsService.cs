/*
 * Base for a RabbitMQ consumer. When it has a queue name, the constructor connects synchronously
 * and registers a handler that passes each delivery to the subclass's OnMessageReceived and
 * acknowledges it afterwards, even if the handler throws. A one-shot timer checks the connection
 * every ten seconds and rebuilds the receiver when it is missing or invalid. With a null or empty
 * queue name nothing connects until SetupRabbitReceiver supplies one.
 */
using System;
using System.Threading.Tasks;
using quadavan.ServiceCore.Ipc;
using RabbitMQ.Client;
using System.Threading;
using RabbitMQ.Client.Events;

namespace quadavan.Services
{
    public abstract class UmsService
    {
        #region Members

        private const int ReconnectTimeInterval = 10000;
        private string _queueName;
        private readonly bool _supportMultiple;
        private readonly string _bindingKey;
        private readonly string _exchangeType;

        private readonly Timer _reconnectTimer;
        protected IRmqIpcReceive _rmq;

        #endregion

        #region Constructor

        public UmsService(string queueName, bool supportMultiple = false, string bindingKey = null, string exchangeType = ExchangeType.Topic)
        {
            _queueName = queueName;
            _supportMultiple = supportMultiple;
            _bindingKey = bindingKey;
            _exchangeType = exchangeType;
            InitialiseMQ();
            // A period of 0 makes the timer fire only once; OnTimerActivated re-arms it after each
            // check, so a slow reconnect cannot overlap the next check.
            _reconnectTimer = new Timer(OnTimerActivated, null, ReconnectTimeInterval, 0);
        }

        private void InitialiseMQ()
        {
            if (!string.IsNullOrEmpty(_queueName))
            {
                // A null binding key selects the plain receiver; any other value, even an empty
                // string, selects the bound receiver with the given exchange type.
                _rmq = _bindingKey == null ? new RmqIpcReceive(_queueName, _supportMultiple)
                    : new RmqBoundIpcReceive(_queueName, _supportMultiple, _bindingKey, _exchangeType);
                _rmq.ConnectAsync().GetAwaiter().GetResult();
                if (_rmq.IsValid)
                {
                    // Each delivery is acknowledged once its handler has run.
                    var rmq = _rmq;
                    // The lambda captures the local rmq, so each delivery is acknowledged on the
                    // receiver that delivered it even after a reconnect replaces _rmq; the finally
                    // block acknowledges even when the handler throws.
                    rmq.RegisterMessageReceiver(async (sender, ea) => { try { await OnMessageReceived(sender, ea); } finally { rmq.AckMessage(ea.DeliveryTag); } });
                }
            }
        }

        /// <summary>
        /// Setup the RabbitMQ consumer and begin listening for messages.
        /// </summary>
        protected virtual void SetupRabbitReceiver(string queueName)
        {
            _queueName = queueName;
            InitialiseMQ();
        }
        #endregion Constructor

        /// <summary>
        /// Check connection to RabbitMQ every X seconds.
        /// </summary>
        private void OnTimerActivated(object state)
        {
            if (_rmq == null || !_rmq.IsValid)
            {
                InitialiseMQ();
            }

            _reconnectTimer.Change(ReconnectTimeInterval, 0);
        }

        protected abstract Task OnMessageReceived(object sender, BasicDeliverEventArgs ea);

        public virtual void Run()
        {
            Task.Run(async () => await this.RunAsync());
        }

        public virtual Task RunAsync()
        {
            return Task.CompletedTask;
        }
    }
}
