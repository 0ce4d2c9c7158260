/*
 * Stores access right categories in MSSQL through named database commands. Each category is saved
 * as serialized JSON, with its id, name and built-in flag also passed as separate parameters.
 * Readers deserialize the JSON and then set Id from the row's _id column. On activation, the
 * built-in categories are written when fewer categories are stored than there are built-ins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;

using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.database;

using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.services
{
    public sealed class MsSqlAccessRightCategoryStorageService : MsSqlTechnologiesBaseStorageService, IAccessRightCategoryStorage, IFeature
    {
        [InjectedService(RunLevel.Activate)]
        IBuiltinAccessRightCategories builtinAccessRightCategories;

        public AccessRightCategoryData[] GetAccessRightCategories()
        {
            using (var ds = dataBaseCommandExecution.QueryCommand("technologies.getCategories", new Dictionary<string, object>()))
            {
                var categories = new List<AccessRightCategoryData>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var category = objectSerializer.Deserialize<AccessRightCategoryData>(CastValue<string>(row["_json"]), true);
                    // The _id column replaces whatever Id the JSON held.
                    category.Id = CastValue<Int32>(row["_id"]);
                    categories.Add(category);
                }

                // Sorts ascending by DisplayOrder, but List.Sort is not stable, so categories with
                // equal DisplayOrder can come back in any order.
                categories.Sort((arc1, arc2) => arc1.DisplayOrder.CompareTo(arc2.DisplayOrder));

                return categories.ToArray();
            }
        }

        public AccessRightCategoryData GetAccessRightCategory(Int32 id)
        {
            using (var ds = dataBaseCommandExecution.QueryCommand("technologies.getCategory", new Dictionary<string, object> { { "@Id", id } }))
            {
                // Only the first row is used, and an empty result falls through to null.
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var category = objectSerializer.Deserialize<AccessRightCategoryData>(CastValue<string>(row["_json"]), true);
                    category.Id = CastValue<Int32>(row["_id"]);
                    return category;
                }

                return null;
            }
        }

        public void SetAccessRightCategory(Int32 id, AccessRightCategoryData category)
        {
            // The id argument, not category.Id, is what gets sent as @Id.
            dataBaseCommandExecution.ExecuteCommand("technologies.setCategory",
                new Dictionary<string, object>
                {
                    { "@Id", id },
                    { "@IsBuiltin", category.IsBuiltin },
                    { "@Name", category.Name },
                    { "@Json", objectSerializer.Serialize(category, false) }
                });
        }

        public void DeleteAccessRightCategory(Int32 id)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteCategory",
                new Dictionary<string, object>
                {
                    { "@Id", id }
                });
        }

        protected override void Activate()
        {
            base.Activate();

            using (var ds = dataBaseCommandExecution.QueryCommand("technologies.getCategoryCount", new Dictionary<string, object>()))
            {
                // Seeding runs only when the stored count is below the number of built-ins: 2
                // stored against 5 built-ins writes all 5, while an equal or larger count skips
                // seeding. The cast expects the first cell to hold a 32-bit integer.
                if ((Int32)ds.Tables[0].Rows[0][0] < builtinAccessRightCategories.GetBuiltinCategories().Length)
                {
                    foreach (var category in builtinAccessRightCategories.GetBuiltinCategories())
                    {
                        // Each built-in is written with id 0 rather than its own Id.
                        SetAccessRightCategory(0, category);
                    }
                }
            }
        }

        /// <summary>
        /// Single service name this storage exposes.
        /// </summary>
        protected override string[] ServiceNames { get; } = { "welvanix.technologies.accessRightCategoryStorage" };
    }
}
