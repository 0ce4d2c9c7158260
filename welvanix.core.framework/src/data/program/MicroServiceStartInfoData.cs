using System;

using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.data.program
{

  /// <summary>
  /// Represents the data to start a micro service.
  /// </summary>
  public sealed class MicroServiceStartInfoData : ISignedDocument
  {
    /// <summary>
    /// Signature belongs to the ISignedDocument contract, so changing the other fields presumably
    /// invalidates an existing signature.
    /// </summary>
    public Int32 Priority { get; set; } = 0;
    public String ProcessFileName { get; set; }
    public String CommandLineArguments { get; set; }
    public Int32 InstanceCount { get; set; }
    public String Signature { get; set; }
  }

} // end of namespace
