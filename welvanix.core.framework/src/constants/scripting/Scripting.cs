/*
 * Holds the string task id that identifies script execution tasks.
 */
namespace welvanix.core.framework.constants.scripting
{
    public static class Scripting
    {
        public const string ScriptExecutionTaskId = "welvanix.script.execution";
    }
}
