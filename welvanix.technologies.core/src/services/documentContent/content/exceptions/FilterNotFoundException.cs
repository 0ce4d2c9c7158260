namespace welvanix.technologies.core.services.documentContent.content.exceptions {
	/// <summary>
	/// The exception that is thrown when no filter is found for the document.
	/// </summary>
	[System.Serializable]
	public class FilterNotFoundException : System.Exception {
		/// <summary>
		/// Call this exception if a System.Runtime.Serialization.SerializationInfo is passed to the <see cref="System.Exception" />.
		/// </summary>
		/// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data.</param>
		/// <param name="context">Describes the source and destination of the serialized data.</param>
		internal FilterNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Without a message, Message falls back to the generic text from System.Exception.
		/// </summary>
		internal FilterNotFoundException() {
		}

		internal FilterNotFoundException(string message) : base(message) {
		}

		/// <summary>
		/// Use this overload when rethrowing so InnerException still shows what failed underneath.
		/// </summary>
		internal FilterNotFoundException(string message, System.Exception innerException) : base(message, innerException) {
		}
	}
}
