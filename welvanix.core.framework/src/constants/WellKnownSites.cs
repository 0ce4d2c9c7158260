/*
 * Provides the default site, identified both by a name and by id zero.
 */
namespace welvanix.core.framework.constants
{
  public static class WellKnownSites
  {
    public const string DefaultSiteName = "welvanix.caro.internal";
    public const int DefaultSiteId = 0;
  }
}
