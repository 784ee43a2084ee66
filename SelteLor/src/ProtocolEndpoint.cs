namespace SelteLor
{
    /// <summary>
    /// A protocol endpoint of a server that ServerSelectInfo lists.
    /// </summary>
    public class ProtocolEndpoint
    {
    }
}
