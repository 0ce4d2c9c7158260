/*
 * Runs in-memory queries against one task pipeline execution status and turns its fields into
 * strings for the base query processor. When PipelineType has the 256 bit set, four fields can
 * hold several values: entry point ids, the claim ids mapped to each entry point, the technology
 * id mapped to each entry point, and the tool ids. Each of these fields has its own cursor.
 * GetFieldExtractor reads the element under the cursor. GetNextQueryObject moves the cursor and
 * returns the same status object while elements remain, or null once they run out. These cursors
 * are private instance state, and the code never resets them except for the claim value index.
 */
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.suite.core.data.tools;
using welvanix.technologies.core.services.query;
using System;
using System.Collections.Generic;
using System.Xml;

namespace welvanix.suite.core.services.query
{
	public sealed class InMemoryTaskPipelineQueryProcessor : InMemoryQueryProcessor<TaskPipelineExecutionStatusData>
	{
		/// <summary>
		/// Only pipelines whose PipelineType has this bit set expose the four indexed fields. Any
		/// other type yields empty strings for them.
		/// </summary>
		private const Int32 CleanToolType = 256;
		private const String TaskPipelineConfigurationSystemEntryPointIdName = "TaskPipelineConfigurationSystemEntryPointId";
		private const String TaskPipelineConfigurationClaimIdName = "TaskPipelineConfigurationClaimId";
		private const String TaskPipelineConfigurationTechnologyIdName = "TaskPipelineConfigurationTechnologyId";
		private const String TaskPipelineConfigurationToolColumnName = "TaskPipelineConfigurationTool";
		private const String TaskPipelineStartTimeName = "TaskPipelineStartTime";
		private const String TaskPipelineExecutionStateName = "TaskPipelineExecutionState";

		private readonly TaskPipelineExecutionStatusData pipelineStatus;
		/// <summary>
		/// Keyed by entry point id, not by position. The arrays are only read here.
		/// </summary>
		private readonly Dictionary<Int32, System.Int32[]> systemEntryPointClaimMapping;
		private readonly Dictionary<Int32, Int32> systemEntryPointTechnologyMapping;
		/// <summary>
		/// Together with systemEntryPointClaimValueIndex this forms a two-level cursor: which entry
		/// point, then which of that entry point's claims. All cursors start at 0.
		/// </summary>
		private Int32 systemEntryPointClaimKeyIndex;
		private Int32 systemEntryPointTechnologyIndex;
		private Int32 systemEntryPointClaimValueIndex;
		private Int32 systemEntryPointIndex;
		private Int32 toolIndex;

		/// <summary>
		/// The mappings are stored by reference and looked up on every extraction.
		/// </summary>
		public InMemoryTaskPipelineQueryProcessor(TaskPipelineExecutionStatusData pipelineStatus, Dictionary<Int32, Int32[]> systemEntryPointClaimMapping, Dictionary<Int32, Int32> systemEntryPointTechnologyMapping)
		{
			this.pipelineStatus = pipelineStatus;
			this.systemEntryPointClaimMapping = systemEntryPointClaimMapping;
			this.systemEntryPointTechnologyMapping = systemEntryPointTechnologyMapping;
		}

		protected override TaskPipelineExecutionStatusData GetQueryObject()
		{
			// The same status object starts the iteration for every field, so the cursors alone
			// decide which element is read.
			return this.pipelineStatus;
		}

		protected override Func<TaskPipelineExecutionStatusData, object> GetFieldExtractor(String fieldName)
		{
			switch (fieldName)
			{
				case TaskPipelineConfigurationSystemEntryPointIdName:
					// Example: with ResourceEntryPointIds {7, 9}, index 1 yields "9" and index 2
					// yields an empty string.
					return (TaskPipelineExecutionStatusData status) =>
					{
						if ((status.PipelineType & CleanToolType) != 0)
						{
							var configuration = (status.Configuration as TaskPipelineConfigurationData);

							if (configuration != null && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointIndex)
							{
								return cleanConfiguration.ResourceEntryPointIds[this.systemEntryPointIndex].ToString();
							}
						}

						return String.Empty;
					};
				case TaskPipelineConfigurationClaimIdName:
					return (TaskPipelineExecutionStatusData status) =>
					{
						if ((status.PipelineType & CleanToolType) != 0)
						{
							var configuration = (status.Configuration as TaskPipelineConfigurationData);
							
							if (configuration != null && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointClaimKeyIndex)
							{
								// The lookup key is the entry point id at the key cursor. Skipping
								// unmapped entry points happens only when advancing, so an
								// unmapped first entry point produces an empty value on the first
								// read.
								if (!systemEntryPointClaimMapping.TryGetValue(cleanConfiguration.ResourceEntryPointIds[this.systemEntryPointClaimKeyIndex], out var claims))
								{
									return String.Empty;
								}

								if (claims.Length <= this.systemEntryPointClaimValueIndex)
								{
									return String.Empty;
								}

								return claims[this.systemEntryPointClaimValueIndex].ToString();
							}
						}

						return String.Empty;
					};
				case TaskPipelineConfigurationTechnologyIdName:
					return ((TaskPipelineExecutionStatusData status) =>
					{
						if ((status.PipelineType & CleanToolType) != 0)
						{
							var configuration = (status.Configuration as TaskPipelineConfigurationData);
							
							if (configuration != null && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointTechnologyIndex)
							{
								if (!systemEntryPointTechnologyMapping.TryGetValue(cleanConfiguration.ResourceEntryPointIds[this.systemEntryPointTechnologyIndex], out var technologyId))
								{
									return String.Empty;
								}

								return technologyId.ToString();
							}
						}

						return String.Empty;
					});
				case TaskPipelineConfigurationToolColumnName:
					return (TaskPipelineExecutionStatusData status) =>
					{
						if ((status.PipelineType & CleanToolType) != 0)
						{
							var configuration = (status.Configuration as TaskPipelineConfigurationData);

							// ToolIds entries are returned as stored, without ToString.
							if (configuration != null && configuration.ToolIds?.Length > this.toolIndex)
							{
								return configuration.ToolIds[this.toolIndex];
							}
						}

						return String.Empty;
					};
				case TaskPipelineStartTimeName:
					// Formats StartTime as an XML Schema dateTime in UTC form.
					return (TaskPipelineExecutionStatusData status) => XmlConvert.ToString(status.StartTime, XmlDateTimeSerializationMode.Utc);
				case TaskPipelineExecutionStateName:
					return (TaskPipelineExecutionStatusData status) => status.ExecutionState.ToString();
			}

			// An unknown field name extracts an empty string for every object.
			return (TaskPipelineExecutionStatusData status) => String.Empty;
		}

		protected override TaskPipelineExecutionStatusData GetNextQueryObject(String fieldName, QueryData query, TaskPipelineExecutionStatusData queryObject)
		{
			switch (fieldName)
			{
				case TaskPipelineConfigurationSystemEntryPointIdName:

					// The cursor is incremented before the check because index 0 was already read
					// before the first advance. Example: with two ids, the first call moves to 1
					// and returns the object, and the second moves to 2 and returns null.
					this.systemEntryPointIndex += 1;
					if ((queryObject.PipelineType & CleanToolType) != 0)
					{
						if (queryObject.Configuration is TaskPipelineConfigurationData configuration && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointIndex)
						{
							return queryObject;
						}
					}

					return null;
				case TaskPipelineConfigurationClaimIdName:
					if ((queryObject.PipelineType & CleanToolType) != 0)
					{
						if (queryObject.Configuration is TaskPipelineConfigurationData configuration && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointClaimKeyIndex)
						{
							if (systemEntryPointClaimMapping.TryGetValue(cleanConfiguration.ResourceEntryPointIds[this.systemEntryPointClaimKeyIndex], out var claims))
							{
								// Example: ids {7, 9}, where 7 maps to {11, 12} and 9 maps to
								// {13}. Reads go 11, then 12 after the value cursor reaches 1. The
								// value cursor then reaches 2, which is not less than 2, so it
								// resets and the key cursor moves to 1, where 13 is read. Finally
								// the value cursor reaches 1, not less than 1, and the key cursor
								// reaches 2, so the call returns null.
								this.systemEntryPointClaimValueIndex += 1;
								if (claims.Length > this.systemEntryPointClaimValueIndex)
								{
									return queryObject;
								}
							}

							// Moving to the next entry point skips any entry points that have no
							// mapped claims, or an empty claim array, until one with claims is
							// found or the entry points run out.
							this.systemEntryPointClaimValueIndex = 0;

							while (cleanConfiguration?.ResourceEntryPointIds?.Length > ++this.systemEntryPointClaimKeyIndex)
							{
								if (systemEntryPointClaimMapping.TryGetValue(cleanConfiguration.ResourceEntryPointIds[this.systemEntryPointClaimKeyIndex], out claims) && claims.Length > this.systemEntryPointClaimValueIndex)
								{
									return queryObject;
								}
							}
						}
					}

					return null;
				case TaskPipelineConfigurationTechnologyIdName:
					// Same pattern as the entry point cursor: advance first, then report whether
					// an element exists at the new position.
					this.systemEntryPointTechnologyIndex += 1;
					if ((queryObject.PipelineType & CleanToolType) != 0)
					{
						if (queryObject.Configuration is TaskPipelineConfigurationData configuration && configuration.PipelineConfiguration.TryConvert<CleanToolConfigurationData>(out var cleanConfiguration) && cleanConfiguration?.ResourceEntryPointIds?.Length > this.systemEntryPointTechnologyIndex)
						{
							return queryObject;
						}

					}
					return null;
				case TaskPipelineConfigurationToolColumnName:
					// Tool ids come from configuration.ToolIds and need no clean tool conversion,
					// but the 256 bit is still required.
					this.toolIndex += 1;
					if ((queryObject.PipelineType & CleanToolType) != 0)
					{
						if (queryObject.Configuration is TaskPipelineConfigurationData configuration && configuration.ToolIds?.Length > this.toolIndex)
						{
							return queryObject;
						}
					}
					return null;
			}

			// Fields without a cursor defer to the base processor's iteration.
			return base.GetNextQueryObject(fieldName, query, queryObject);
		}

		protected override Func<String, Object> GetValueConverter(String fieldName)
		{
			// No conversion is done: query values stay strings and are compared against the string
			// forms produced by the extractors.
			return (String v) => v;
		}
	}
}
