/*
 * Stores technology configuration values and property configurations through named database
 * commands. Write methods convert the caller's data objects into the Input types from this
 * assembly's data namespace and send the whole set as one array parameter in a single command
 * call. Read methods map each returned row back into the public data types. Setting values with a
 * null or empty array, or requesting property configurations with an empty name array, returns
 * before any database call.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.technology;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using welvanix.technologies.storages.mssql.data;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Internal service for reading/writing technologies.
    /// </summary>
    public sealed class MsSqlTechnologyStorageService : MsSqlTechnologiesBaseStorageService, ITechnologyStorage, IFeature
    {
        /// <inheritdoc/>
        public void SetTechnologyConfigurationValues(int technologyId, TechnologyConfigurationValueData[] technologyConfigurationValues)
        {
            // Null or empty input is a no-op, so no command runs at all.
            if (technologyConfigurationValues == null || technologyConfigurationValues.Length == 0)
            {
                return;
            }

            var inputConfigurations = new List<InputTechnologyConfigurationData>();

            foreach (var technologyConfigurationValue in technologyConfigurationValues)
            {
                // ValueId of the public type is sent as Id of the input type, while ScopeId and
                // Value are copied unchanged.
                inputConfigurations.Add(new InputTechnologyConfigurationData
                {
                    ScopeId = technologyConfigurationValue.ScopeId,
                    Id = technologyConfigurationValue.ValueId,
                    Value = technologyConfigurationValue.Value
                });
            }

            // All values go in one call, with the technology id as a separate parameter.
            dataBaseCommandExecution.QueryCommand("technologies.addConfigurations", new Dictionary<string, object>
            {
                { "@TechnologyId", technologyId },
                { "@Configurations", inputConfigurations.ToArray() }
            });
        }


        /// <inheritdoc/>
        public TechnologyConfigurationValueData[] GetTechnologyConfigurationValues(int technologyId)
        {
            var technologyConfigurationValues = new List<TechnologyConfigurationValueData>();

            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getConfigurations"
                , new Dictionary<string, object> { { "@TechnologyId", technologyId } });

            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
                // Constructor order is scope id, value id, value, and the _id column carries the
                // ValueId. Columns are read with direct casts rather than CastValue.
                technologyConfigurationValues.Add(new TechnologyConfigurationValueData(
                    (int)dataRow["_scope_id"],
                    (string)dataRow["_id"], // ValueId
                    (string)dataRow["_value"]));
            }

            return technologyConfigurationValues.ToArray();
        }


        /// <inheritdoc/>
        public void SetTechnologyPropertyConfigurations(PropertyConfigurationData[] propertyConfigurations)
        {
            // Each entry is copied field by field into the input type, and the whole array is sent
            // in one call. The copy must list every field the command expects.
            dataBaseCommandExecution.ExecuteCommand("technologies.addPropertyConfigurations",
                new Dictionary<string, object> { { "@PropertyConfigurations", propertyConfigurations.Select(pc => new InputTechnologyPropertyConfigurationData
                {
                    TechnologyId = pc.TechnologyId,
                    Name = pc.Name,
                    DisplayName = pc.DisplayName,
                    DataType = pc.DataType,
                    IsHidden = pc.IsHidden,
                    IsReadOnly = pc.IsReadOnly,
                    IsSingleValue = pc.IsSingleValue
                }).ToArray() } });
        }


        /// <inheritdoc/>
        public void UpdateTechnologyPropertyConfigurations(PropertyConfigurationData[] propertyConfigurations)
        {
            // Same field mapping as SetTechnologyPropertyConfigurations but sent to the update
            // command, so change both mappings together.
            dataBaseCommandExecution.ExecuteCommand("technologies.updatePropertyConfigurations",
                new Dictionary<string, object> { { "@PropertyConfigurations", propertyConfigurations.Select(pc => new InputTechnologyPropertyConfigurationData
                {
                    TechnologyId = pc.TechnologyId,
                    Name = pc.Name,
                    DisplayName = pc.DisplayName,
                    DataType = pc.DataType,
                    IsHidden = pc.IsHidden,
                    IsReadOnly = pc.IsReadOnly,
                    IsSingleValue = pc.IsSingleValue
                }).ToArray() } });
        }


        /// <inheritdoc/>
        public PropertyConfigurationData[] GetTechnologyPropertyConfigurations(string[] propertyNames = null)
        {
            // True only for a non-null, empty array, since null?.Length is null. An empty request
            // therefore returns an empty array without a query, while null continues on.
            if (propertyNames?.Length == 0)
            {
                return Array.Empty<PropertyConfigurationData>();
            }

            var propertyConfigurations = new List<PropertyConfigurationData>();

            // Null is sent as an empty array. Example: null leads to @PropertyNames = [] and the
            // query runs, whereas [] was already returned at the check above with no query.
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getPropertyConfigurations"
                , new Dictionary<string, object> { { "@PropertyNames", propertyNames ?? Array.Empty<string>() } });

            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
                // Every column goes through CastValue, unlike the direct casts in
                // GetTechnologyConfigurationValues.
                propertyConfigurations.Add(new PropertyConfigurationData
                {
                    TechnologyId = CastValue<int>(dataRow["_technology_id"]),
                    Name = CastValue<string>(dataRow["_name"]),
                    DisplayName = CastValue<string>(dataRow["_display_name"]),
                    DataType = CastValue<int>(dataRow["_data_type"]),
                    IsHidden = CastValue<bool>(dataRow["_is_hidden"]),
                    IsReadOnly = CastValue<bool>(dataRow["_is_read_only"]),
                    IsSingleValue = CastValue<bool>(dataRow["_is_single_value"])
                });
            }

            return propertyConfigurations.ToArray();
        }


        /// <inheritdoc/>
        protected override string[] ServiceNames { get; } = new[] { "welvanix.technologies.technologyStorage" };
    }
}
