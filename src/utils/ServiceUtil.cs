using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class ServiceUtil
    {
        /// <summary>
        /// Agents in different sessions of one machine share this single pipe name, so the binding
        /// authenticates every caller.
        /// </summary>
        public static string ServiceBaseAddress = "net.pipe://localhost/sapbcprocessagent";

        /// <summary>
        /// Builds a named-pipe binding with Windows transport security and with every timeout and
        /// reader quota at its maximum, so long-lived sessions do not time out and large messages
        /// are not rejected.
        /// </summary>
        public static Binding AgentBinding()
        {
            var namedPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.MaxValue,
                OpenTimeout = TimeSpan.MaxValue,
                CloseTimeout = TimeSpan.MaxValue,
                ReaderQuotas =
                {
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue
                }
            };

            // Wraps the binding in a CustomBinding because the pool settings are only reachable
            // through the transport element.
            CustomBinding result = new CustomBinding(namedPipeBinding);
            NamedPipeConnectionPoolSettings connectionPoolSettings = result.Elements.Find<NamedPipeTransportBindingElement>().ConnectionPoolSettings;
            connectionPoolSettings.IdleTimeout = TimeSpan.MaxValue;
            // A value of 0 keeps no idle outbound connections pooled per endpoint.
            connectionPoolSettings.MaxOutboundConnectionsPerEndpoint = 0;

            return result;
        }
    }
}
