/*
 * Reads build time and product version, release and stage from a given Assembly; each method has
 * an ExecutingAssembly counterpart that takes no argument. This interface does not extend
 * IFeature.
 */
using System;
using System.Reflection;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IBuildInformation
    {
        DateTime GetAssemblyBuildTime(Assembly assembly);
        string GetAssemblyProductVersion(Assembly assembly);
        string GetAssemblyProductRelease(Assembly assembly);
        string GetAssemblyProductStage(Assembly assembly);

        DateTime GetExecutingAssemblyBuildTime();
        string GetExecutingAssemblyProductVersion();
        string GetExecutingAssemblyProductRelease();
        string GetExecutingAssemblyProductStage();
    }
}
