/*
 * Runs calls on a WCF channel that is created on first use and rebuilt after a transport failure.
 * Subclasses supply Connect, which stores a new channel in the shared proxy field, and
 * IsRetriable. InvokeAction casts that field to its service contract and runs the caller's
 * delegate through Invoke. A FaultException is rethrown with the channel left open. Any other
 * exception closes the channel, and a retriable proxy then reconnects after 200 ms and tries once
 * more. Close clears the field, so the next call connects again.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace Evbevik.MSMQ.Services
{
    public abstract class ServiceWCFProxy : IDisposable
    {
        /// <summary>
        /// Null means no channel yet: Invoke calls Connect first, and Close sets it back to null.
        /// </summary>
        protected object proxy;

        protected abstract void Connect();
        protected abstract bool IsRetriable { get; }

        protected void Invoke(Action action)
        {
            try
            {
                if (proxy == null)
                {
                    Connect();
                }
                action();
            }
            catch (FaultException)
            {
                // The channel is neither closed nor retried here; only non-fault exceptions take
                // the recovery path below.
                throw;
            }
            catch (Exception)
            {
                if (IsRetriable)
                {
                    // The action runs a second time after this point, so any effect it had before
                    // failing may happen twice.
                    Close();
                    Thread.Sleep(200);
                    try
                    {
                        Connect();
                        action();
                    }
                    catch (FaultException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // Only one retry is made: a second non-fault failure closes the channel
                        // and rethrows that second exception, not the first.
                        Close();
                        throw;
                    }
                }
                else
                {
                    Close();
                    throw;
                }
            }
        }

        public void Close()
        {
            try
            {
                // Any exception from the cast or the close is swallowed, so Close never throws out
                // of Invoke's error paths or Dispose.
                if (proxy != null)
                {
                    var communicationObj = (ICommunicationObject)proxy;
                    communicationObj.CloseOrAbort();
                    proxy = null;
                }
            }
            catch {  }
        }

        public void Dispose()
        {
            this.Close();
        }
    }

    public class QueueingServiceWCFProxy : ServiceWCFProxy
    {
        private string serviceAddress;

        public QueueingServiceWCFProxy(string serviceAddress)
        {
            this.serviceAddress = serviceAddress;
        }

        protected override void Connect()
        {
            // The static CreateChannel builds a fresh channel on each call, so each reconnect gets
            // a new channel with the same binding and address.
            proxy = ChannelFactory<Queueing.IWCFQueueingService>.CreateChannel(WcfServer.GetBinding(), new EndpointAddress(serviceAddress));
        }

        public void InvokeAction(Action<Queueing.IWCFQueueingService> action)
        {
            // The lambda reads proxy when it runs, not when it is built, so a retry after
            // reconnecting passes the new channel.
            this.Invoke(() => action((Queueing.IWCFQueueingService)proxy));
        }

        protected override bool IsRetriable => true;
    }

    public class MessageListServiceWCFProxy : ServiceWCFProxy
    {
        private string serviceAddress;

        public MessageListServiceWCFProxy(string serviceAddress)
        {
            this.serviceAddress = serviceAddress;
        }

        protected override void Connect()
        {
            proxy = ChannelFactory<Messaging.IWCFMessageListService>.CreateChannel(WcfServer.GetBinding(), new EndpointAddress(serviceAddress));
        }

        public void InvokeAction(Action<Messaging.IWCFMessageListService> action)
        {
            this.Invoke(() => action((Messaging.IWCFMessageListService)proxy));
        }

        /// <summary>
        /// Failures reach the caller unretried; the channel is closed so the next call builds a new one.
        /// </summary>
        protected override bool IsRetriable => false;
    }

    public static class ServiceExtensions
    {
        /// <summary>
        /// Channels that are already closed or closing, and null, are left as they are. A
        /// CommunicationException or TimeoutException from the one-second close is handled by
        /// aborting and is not rethrown. Any other exception aborts the channel and is then
        /// rethrown.
        /// </summary>
        public static void CloseOrAbort(this ICommunicationObject service)
        {
            if (service == null)
            {
                return;
            }

            if (service.State != CommunicationState.Closed && service.State != CommunicationState.Closing)
            {
                try
                {
                    service.Close(TimeSpan.FromSeconds(1));
                }
                catch (System.ServiceModel.CommunicationException)
                {
                    service.Abort();
                }
                catch (System.TimeoutException)
                {
                    service.Abort();
                }
                catch (Exception)
                {
                    service.Abort();
                    throw;
                }
            }
        }
    }
}
