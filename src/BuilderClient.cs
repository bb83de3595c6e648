/*
 * Wraps the WCF duplex client base so callers get a typed IBuilder channel with a callback object
 * attached.
 */
using RemoteBuildService;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SimpleRemoteBuildClient
{
    class BuilderClient : DuplexClientBase<IBuilder>
    {
        public BuilderClient(object callbackInstance, Binding binding, EndpointAddress remoteAddress) : base(callbackInstance, binding, remoteAddress) { }
    }
}
