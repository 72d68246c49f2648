/*
 * Runs one caller-supplied action against a short-lived WCF channel for contract T. Each call
 * builds a binding from the address's URI scheme and IsSecure, opens a new ChannelFactory, creates
 * a channel, invokes the action and disposes the factory. InvokeRethrow traces failures and
 * rethrows them, while Invoke traces them and returns the message instead.
 */
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.ServiceModel.Channels;

namespace Cyvoto.ServiceModel
{
    public enum KindBinding
    {
        NamedPipes,
        Http,
        Tcp,
    }

    public class WCFClientSide <T> where T : class
    {
        EndpointAddress _address;

        /// <summary>
        /// IsSecure is fixed at construction and is passed to WCFBindingHelper on every call,
        /// together with the address scheme.
        /// </summary>
        public bool IsSecure { get; private set; }

        public Uri Address
        {
            get
            {
                return _address.Uri;
            }
            set
            {
                _address = new EndpointAddress(value);
            }
        }

        public WCFClientSide(bool isSecure)
        {
            IsSecure = isSecure;
        }

        public void InvokeRethrow(Action<T> action)
        {
            if (_address == null)
            {
                throw new ArgumentNullException("Service address is null");
            }

            try
            {
                Binding binding = WCFBindingHelper.GetBinding(_address.Uri.Scheme, IsSecure);

                // A new factory on every call means no channel or session state carries over from
                // one call to the next.
                using (ChannelFactory<T> factory = new ChannelFactory<T>(binding, _address))
                {
                    T client = factory.CreateChannel();
                    action.Invoke(client);
                } // current channel is closed and disposed
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // throw; rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Returns null on success and an error text otherwise, including a fixed text when no
        /// address was set, so callers test the result for null rather than catching exceptions.
        /// </summary>
        public string Invoke(Action<T> action)
        {
            if (_address == null)
            {
                return "Address is empty";
            }

            try
            {
                Binding binding = WCFBindingHelper.GetBinding(_address.Uri.Scheme, IsSecure);

                using (ChannelFactory<T> factory = new ChannelFactory<T>(binding, _address))
                {
                    T client = factory.CreateChannel();
                    action.Invoke(client);
                } // current channel is closed and disposed
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return ex.Message;
            }

            return null;
        }
    }
}
