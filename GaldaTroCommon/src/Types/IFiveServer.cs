/*
 * Declares the XML-RPC proxy contract that maps each method to a remote call name and sends the
 * request structs, returning the typed replies.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public interface IFiveServer : IXmlRpcProxy
    {
        [XmlRpcMethod("orders")]
        OrderEntry[] Orders(AuthData data);

        [XmlRpcMethod("demo")]
        DemoOrderEntry Demo(DemoAuthData data);

        [XmlRpcMethod("getClientIP")]
        UserIpData GetClientIp(AuthData data);
        [XmlRpcMethod("getLoginUri")]
        LinkData GetLoginUri(LinkAuthData data);

        /// <summary>
        /// Takes no arguments, unlike GetClientIp, which needs sign-in data.
        /// </summary>
        [XmlRpcMethod("getDemoClientIP")]
        DemoUserIpData GetDemoClientIp();
    }
}
