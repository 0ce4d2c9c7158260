/*
 * Holds the boolean outcome of one evaluated query node for the in-memory processors.
 */
using System;
using welvanix.core.framework.data.query;

namespace welvanix.technologies.core.services.query
{
  public sealed class InMemoryQueryResult : IQueryResult
  {
    #region Properties

    public Boolean Result { get; set; }

    #endregion
  }
}
