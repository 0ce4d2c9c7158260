using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Defines a class as being simple in such a way that it holds just plain data without any logic (except helper methods for handling the data).
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class PocoClassAttribute : Attribute
  {
  }
}
