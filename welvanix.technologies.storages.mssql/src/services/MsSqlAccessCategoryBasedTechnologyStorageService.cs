/*
 * Gives derived MSSQL storage services a lookup of access right categories keyed by name. The
 * lookup is reloaded from the injected category storage once a minute or more has passed since the
 * last load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.database;
using welvanix.core.storages.mssql.services;

using welvanix.technologies.core.interfaces;
using coreDataObjects = welvanix.core.framework.data;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.services
{
    public abstract class MsSqlAccessCategoryBasedTechnologyStorageService : MsSqlTechnologiesBaseStorageService
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always loads.
        /// </summary>
        private DateTime accessRightCategoryTime = DateTime.MinValue;
        private Dictionary<string, AccessRightCategoryData> accessRightCategoryCache;

        [InjectedService(RunLevel.Startup)]
        protected ITechnologyConnectorRegistry technologyConnectorRegistry;

        [InjectedService(RunLevel.Startup)]
        protected IAccessRightCategoryStorage accessRightCategoryStorage;

        protected Dictionary<string, AccessRightCategoryData> GetAccessRightCategories()
        {
            var now = currentTime.GetCurrentUtcTime();
            // For example, a load at 10:00:30 is reused until 10:01:30.
            if (now.Subtract(accessRightCategoryTime).TotalMinutes >= 1)
            {
                // ToDictionary throws if two categories share a Name, and each reload replaces the
                // whole cache rather than merging into it.
                accessRightCategoryCache = accessRightCategoryStorage
                    .GetAccessRightCategories()
                    .ToDictionary(
                        arc => arc.Name,
                        arc => arc);
                accessRightCategoryTime = now;
            }

            return accessRightCategoryCache;
        }
    }
}
