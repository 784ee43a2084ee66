namespace SelteLor
{
    /// <summary>
    /// Define login window members
    /// </summary>
    public interface ILogonWindow
    {
        /// <summary>
        /// Implemented by logon windows. Each implementer decides what the result means.
        /// </summary>
        bool Login();
    }
}
