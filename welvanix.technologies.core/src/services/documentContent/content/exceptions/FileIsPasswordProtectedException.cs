namespace welvanix.technologies.core.services.documentContent.content.exceptions {
	/// <summary>
	/// The exception that is thrown when the document is password protected.
	/// </summary>
	[System.Serializable]
	public class FileIsPasswordProtectedException : System.Exception {
		/// <summary>
		/// Call this exception if a System.Runtime.Serialization.SerializationInfo is passed to the <see cref="System.Exception" />.
		/// </summary>
		/// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data.</param>
		/// <param name="context">Describes the source and destination of the serialized data.</param>
		internal FileIsPasswordProtectedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// The constructors are internal, so other assemblies can catch this type but cannot create
		/// it.
		/// </summary>
		internal FileIsPasswordProtectedException() {
		}

		internal FileIsPasswordProtectedException(string message) : base(message) {
		}

		/// <summary>
		/// InnerException carries the original cause; pass the exception rather than only copying
		/// its message.
		/// </summary>
		internal FileIsPasswordProtectedException(string message, System.Exception innerException) : base(message, innerException) {
		}
	}
}
