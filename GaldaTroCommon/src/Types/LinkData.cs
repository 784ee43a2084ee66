/*
 * Reply of getLoginUri, holding the single returned uri member.
 */
namespace GaldaTro.Common.Types
{
    using CookComputing.XmlRpc;

    public struct LinkData
    {
        #region Fields

        [XmlRpcMember("uri")]
        public string Uri;
        #endregion
    }
}
