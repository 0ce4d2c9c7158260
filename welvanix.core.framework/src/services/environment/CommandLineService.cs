/*
 * Holds the process arguments and looks up values passed as "--name value" pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.environment;

public sealed class CommandLineService : Service, ICommandLine, IFeature
{
	public string[] Arguments { get; set; }

	public CommandLineService(string[] processArguments = null)
	{
		// GetCommandLineArgs includes the program path as its first element.
		Arguments = processArguments ?? Environment.GetCommandLineArgs();
	}

	public CommandLineService(Dictionary<string, string> arguments)
	{
		// Each pair becomes two entries, so {port: 80} gives ["--port", "80"]; a null dictionary
		// gives no arguments.
		Arguments = arguments?.Aggregate(new List<string>(), (list, kvp) =>
		        {
					list.Add("--" + kvp.Key);
					list.Add(kvp.Value);
					return list;
				}).ToArray() ?? Array.Empty<string>();
	}

	public string GetParameterValue(string parameterName, string defaultValue)
	{
		// Stops one short of the end, so a name given last with no value yields the default; the
		// first case-insensitive match wins.
		for (int i = 0; i < Arguments.Length - 1; i++)
		{
			if (Arguments[i].Equals("--" + parameterName, StringComparison.OrdinalIgnoreCase))
			{
				return Arguments[i + 1];
			}
		}

		return defaultValue;
	}
}
