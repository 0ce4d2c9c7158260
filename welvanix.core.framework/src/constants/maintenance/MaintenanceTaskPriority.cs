/*
 * Numbers maintenance task kinds explicitly from 0 to 2, with Internal first.
 */
namespace welvanix.core.framework.constants.maintenance
{
  public enum MaintenanceTaskPriority
  {
    Internal = 0,

    RemoveOutdatedData = 1,

    RemoveUnreferencedData = 2
  }
}
