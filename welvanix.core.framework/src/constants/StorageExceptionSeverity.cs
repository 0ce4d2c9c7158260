// ReSharper disable InconsistentNaming (module.def)
namespace welvanix.core.framework.constants
{
  /// <summary>
  /// Defines the severity of resulting exceptions thrown by any storage accessor.
  /// </summary>
  public static class StorageExceptionSeverity
  {
    /// <summary>
    /// Unknown severity of the exception.
    /// </summary>
    public const int Unknown = 0;

    /// <summary>
    /// The data provided for the call to storage was wrong. Fix it before retrying.
    /// </summary>
    public const int WrongData = 1;
    
    /// <summary>
    /// The statement call was invalid for some reason. Review the provided values and adjust the method if needed.
    /// </summary>
    public const int StatementFailed = 2;

    /// <summary>
    /// There was a problem with the storage engine or connection to it, but another storage engine (or the currently selected one after recovery) can be used to perform the operation successfully.
    /// </summary>
    public const int StorageError = 3;

    /// <summary>
    /// The storage system is unable to continue due to a non-recoverable error and has gone down. Restart the software and manually fix the underlying problem.
    /// </summary>
    public const int FatalStorageFailure = 4;
  }
}
