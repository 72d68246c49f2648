/*
 * Hosts one WCF service endpoint for a given contract and implementation type. The binding is
 * chosen through WCFBindingHelper from the address scheme and from IsSecure, which is fixed at
 * construction. Listen opens the host once; Close or Dispose tears it down so that Listen can run
 * again.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;

namespace Cyvoto.ServiceModel
{

    public class WCFServerSide : IDisposable
    {
        ServiceHost _host;
        Type _contract;
        Type _implementation;

        public bool IsSecure { get; private set; }

        public WCFServerSide(Type contract, Type implementation, bool isSecure)
        {
            _contract = contract;
            _implementation = implementation;
            IsSecure = isSecure;
        }

        public void Listen(Uri baseAddress, Uri address)
        {
            // A second Listen while a host exists is ignored, even if the addresses differ.
            if (_host != null) { return; }
            try
            {
                _host = new ServiceHost(_implementation, baseAddress);
                // Only the endpoint address's scheme picks the binding. An unsupported scheme
                // throws here, after the host was created, and goes through the catch below.
                System.ServiceModel.Channels.Binding binding = WCFBindingHelper.GetBinding(address.Scheme, IsSecure);

                _host.AddServiceEndpoint(_contract, binding, address);
                _host.Open();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // A host that did not open is dropped, so the caller learns of it and a later
                // Listen tries again.
                if (_host != null) { _host.Abort(); }
                _host = null;
                throw;
            }
        }

        public void Close()
        {
            try
            {
                // Only an opened host is closed. A host in any other state, such as Faulted, is
                // dropped without Close.
                if (_host != null && _host.State == CommunicationState.Opened)
                {
                    _host.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clearing the host in finally lets the instance Listen again even when Close
                // threw.
                _host = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
