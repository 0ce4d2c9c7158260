namespace welvanix.suite.powerShell.data {
    /// <summary>
    ///     Query parameters of a request in a session: the session id, and with a second type argument one more id.
    /// </summary>
    public class UserRequestData<TSessionId> {
        public UserRequestData(TSessionId sessionId) {
            SessionId = sessionId;
        }

        public TSessionId SessionId { get; }
    }

    public sealed class UserRequestData<TSessionId, TId> : UserRequestData<TSessionId> {
        public UserRequestData(TSessionId sessionId, TId id) : base(sessionId) {
            Id = id;
        }

        public TId Id { get; }
    }
}
