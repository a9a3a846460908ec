// Compile-only stand-in for the named-pipe binding of WCF, which no served package holds. The
// chassis and reference services it reaches are Windows services; nothing here can open a pipe.
using System;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public enum NetNamedPipeSecurityMode
    {
        None,
        Transport
    }

    public class NetNamedPipeBinding : Binding
    {
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
        }

        public long MaxBufferPoolSize { get; set; }

        public long MaxReceivedMessageSize { get; set; }

        public override string Scheme
        {
            get { return "net.pipe"; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            throw new PlatformNotSupportedException("Named pipe channels are not available on this platform.");
        }
    }
}
