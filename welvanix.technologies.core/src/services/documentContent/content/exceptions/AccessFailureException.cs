namespace welvanix.technologies.core.services.documentContent.content.exceptions {
	/// <summary>
	/// The exception that is thrown when access to the document fails.
	/// </summary>
	[System.Serializable]
	public class AccessFailureException : System.Exception {
		/// <summary>
		/// Call this exception if a System.Runtime.Serialization.SerializationInfo is passed to the <see cref="System.Exception" />.
		/// </summary>
		/// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data.</param>
		/// <param name="context">Describes the source and destination of the serialized data.</param>
		internal AccessFailureException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Internal like every constructor here, so only this assembly can raise it, while code
		/// elsewhere can still catch it because the class is public.
		/// </summary>
		internal AccessFailureException() {
		}

		internal AccessFailureException(string message) : base(message) {
		}

		/// <summary>
		/// Keeps the underlying failure available as InnerException.
		/// </summary>
		internal AccessFailureException(string message, System.Exception innerException) : base(message, innerException) {
		}
	}
}
