using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Address of a task agent. A 0 in either field widens the agent's scope to all organizations or
  /// all sites.
  /// </summary>
  [PocoClass]
  public sealed class TaskAgentAddressData
  {
    ///<summary>
    /// Gets the organization Id to which task agent is assigned. A value of 0 means the task agent is assigned to all organizations.
    ///</summary>
    public Int32 OrganizationId { get; set; } = 0;

    ///<summary>
    /// Gets the site Id to which task agent is assigned. A value of 0 means the task agent is assigned to all sites.
    ///</summary>
    public Int32 SiteId { get; set; } = 0;
  }

} // end of namespace
