/*
 * Keeps a receiver on a named message queue connected and passes each delivery to the subclass's
 * OnMessageReceived. RunAsync makes the first connection. A timer started in the constructor
 * checks every 10 seconds and rebuilds the receiver when it is missing or invalid.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Threading;
using System.Threading.Tasks;
using quadavan.ServiceCore.Ipc;

namespace quadavan.Services
{
    public abstract class UmsServiceBase
    {
        private string _queueName;
        private readonly bool _supportMultiple;
        private const int ReconnectTimeInterval = 10000; // 10s
        private readonly Timer _reconnectTimer;



        protected IRmqIpcReceive _rmq;


        public UmsServiceBase(string queueName, bool supportMultiple = false)
        {
            _queueName = queueName;
            _supportMultiple = supportMultiple;
            // A period of 0 makes the timer fire once; OnTimerActivated re-arms it on each tick.
            _reconnectTimer = new Timer(OnTimerActivated!, null, ReconnectTimeInterval, 0);
        }

        private async Task InitialiseMQAsync()
        {
            // An empty queue name connects nothing, so _rmq stays null and each timer tick tries
            // again.
            if (!String.IsNullOrEmpty(_queueName))
            {
                _rmq = new RmqIpcReceive(_queueName, _supportMultiple);
                await _rmq.ConnectAsync();
                // After a failed connect no handler is registered, and the next tick replaces
                // _rmq.
                if (_rmq.IsValid)
                {
                    await _rmq.RegisterMessageReceiver(OnMessageReceived);
                }
            }
        }
        protected abstract Task OnMessageReceived(object sender, BasicDeliverEventArgs ea);


        protected virtual async Task SetupRabbitReceiver(string queueName)
        {
            _queueName = queueName;
            await InitialiseMQAsync();
        }

        private void OnTimerActivated(object state)
        {
            if (_rmq == null || !_rmq.IsValid)
            {
                // The task is not awaited, so the timer is re-armed at once.
                Task.Run(async () =>
                {
                    await this.InitialiseMQAsync();
                });
            }
            _reconnectTimer.Change(ReconnectTimeInterval, 0);
        }

        public virtual async Task RunAsync()
        {
            await this.InitialiseMQAsync();
        }
    }
}
