namespace welvanix.technologies.core.services.documentContent.content.exceptions {
	/// <summary>
	/// The exception that is thrown when a failure occurs in the class factory.
	/// </summary>
	[System.Serializable]
	public class ClassFactoryFailureException : System.Exception {
		/// <summary>
		/// Call this exception if a System.Runtime.Serialization.SerializationInfo is passed to the System.Exception.
		/// </summary>
		/// <param name="info">A System.Runtime.Serialization.SerializationInfo object.</param>
		/// <param name="context">A System.Runtime.Serialization.StreamingContext object.</param>
		internal ClassFactoryFailureException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Leaves Message at the default text supplied by System.Exception.
		/// </summary>
		internal ClassFactoryFailureException() {
		}

		internal ClassFactoryFailureException(string message) : base(message) {
		}

		/// <summary>
		/// Wrap the original error here so its type and stack trace stay reachable through
		/// InnerException.
		/// </summary>
		internal ClassFactoryFailureException(string message, System.Exception innerException) : base(message, innerException) {
		}
	}
}
