using welvanix.core.framework.data.userManagement;

namespace welvanix.suite.powerShell.data {
    /// <summary>
    ///     holds the connection information of a Caro session
    /// </summary>
    public sealed class PsCaroSessionData {
        /// <summary>
        ///     get/set server base uri
        /// </summary>
        public string BaseUri { get; set; }

        /// <summary>
        ///     get/set web api call timeout
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        ///     get/set user token
        /// </summary>
        public UserTokenData UserToken { get; set; }

        /// <summary>
        ///     get/set server certificate check
        /// </summary>
        public bool SkipCertificateCheck { get; set; }
    }
}
