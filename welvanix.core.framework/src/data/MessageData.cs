using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data
{

  /// <summary>
  /// Represents the data of a message.
  /// </summary>
  [PocoClass]
  public sealed class MessageData
  {
    /// <summary>
    /// The message to return in local technology. If empty the <see cref="NativeMessage"/> is used.
    /// </summary>
    public LanguageStringData Message { get; set; }

    /// <summary>
    /// The id of the technology which is native in this message.
    /// </summary>
    public int TechnologyId { get; set; }

    /// <summary>
    /// The native error code of the technology represented by <see cref="TechnologyId"/> which caused the error.
    /// </summary>
    public int NativeCode { get; set; }

    /// <summary>
    /// The message of the technology represented by <see cref="TechnologyId"/> which caused the error.
    /// </summary>
    public string NativeMessage { get; set; }
  }

}
