/*
 * Reads and writes review system records through named database commands. Text fields are
 * serialized with the object serializer before they are stored. GetReviewSystems turns each stored
 * text back through deserialize, which maps null or empty column values to default. Add and Update
 * send the same serialized parameter set, with Update also sending the Id, and both read their
 * answer from the first cell of the first returned row.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.interfaces.review;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Internal service for reading/writing review system information.
    /// </summary>
    public sealed class MsSqlReviewSystemStorageService : MsSqlAccessCategoryBasedTechnologyStorageService, IReviewSystemStorage, IFeature
    {
        /// <inheritdoc/>
        public int[] GetReviewSystemIds()
        {
            using var result = dataBaseCommandExecution.QueryCommand("technologies.getReviewSystemIds");

            // Takes the first column of every row as an int, whatever that column is named.
            return result.Tables[0].Rows.Cast<DataRow>().Select(dataRow => (int)dataRow[0]).ToArray();
        }


        /// <inheritdoc/>
        public ReviewSystemData[] GetReviewSystems(int[] reviewSystemIds)
        {
            // The id array is passed unchanged as one parameter.
            using var result = dataBaseCommandExecution.QueryCommand("technologies.getReviewSystems"
                , new Dictionary<string, object> { { "@Ids", reviewSystemIds } });

            var reviewSystems = new List<ReviewSystemData>();

            foreach (DataRow dataRow in result.Tables[0].Rows)
            {
                // Even the plain string fields go through deserialize<string>, because
                // AddReviewSystem and UpdateReviewSystem serialize them rather than storing raw
                // text.
                reviewSystems.Add(new ReviewSystemData
                {
                    Id = (int)dataRow["_id"],
                    Type = (int)dataRow["_type"],
                    UserDefinedName = deserialize<string>(CastValue<string>(dataRow["_user_defined_name"])),
                    UserDefinedDescription = deserialize<string>(CastValue<string>(dataRow["_user_defined_description"])),
                    Name = deserialize<LanguageStringData>(CastValue<string>(dataRow["_name"])),
                    Description = deserialize<LanguageStringData>(CastValue<string>(dataRow["_description"])),
                    StorageQuery = deserialize<StorageQueryData>(CastValue<string>(dataRow["_storage_query"])),
                    Expression = deserialize<string>(CastValue<string>(dataRow["_expression"]))
                });
            }

            return reviewSystems.ToArray();
        }

        /// <inheritdoc/>
        public int AddReviewSystem(ReviewSystemData reviewSystem)
        {
            // Id is not sent, since the new identifier comes back from the command. Each value is
            // serialized with the same true flag that deserialize passes, keeping writing and
            // reading symmetric.
            using var result = dataBaseCommandExecution.QueryCommand("technologies.addReviewSystem", new Dictionary<string, object>
            {
                { "@Type", reviewSystem.Type },
                { "@UserDefinedName", objectSerializer.Serialize(reviewSystem.UserDefinedName, true) },
                { "@UserDefinedDescription", objectSerializer.Serialize(reviewSystem.UserDefinedDescription, true) },
                { "@Name", objectSerializer.Serialize(reviewSystem.Name, true) },
                { "@Description", objectSerializer.Serialize(reviewSystem.Description, true) },
                { "@StorageQuery", objectSerializer.Serialize(reviewSystem.StorageQuery, true) },
                { "@Expression", objectSerializer.Serialize(reviewSystem.Expression, true) },
            });

            // The first cell of the first row holds the new identifier, and an empty result set
            // makes this indexing throw.
            return (int)result.Tables[0].Rows[0][0];
        }

        /// <inheritdoc/>
        public bool UpdateReviewSystem(ReviewSystemData reviewSystem)
        {
            // Same parameters as AddReviewSystem plus @Id, so keep the two lists in step when a
            // field is added.
            using var result = dataBaseCommandExecution.QueryCommand("technologies.updateReviewSystem", new Dictionary<string, object>
            {
                { "@Id", reviewSystem.Id },
                { "@Type", reviewSystem.Type },
                { "@UserDefinedName", objectSerializer.Serialize(reviewSystem.UserDefinedName, true) },
                { "@UserDefinedDescription", objectSerializer.Serialize(reviewSystem.UserDefinedDescription, true) },
                { "@Name", objectSerializer.Serialize(reviewSystem.Name, true) },
                { "@Description", objectSerializer.Serialize(reviewSystem.Description, true) },
                { "@StorageQuery", objectSerializer.Serialize(reviewSystem.StorageQuery, true) },
                { "@Expression", objectSerializer.Serialize(reviewSystem.Expression, true) },
            });

            // Any non-zero first cell yields true, and zero yields false.
            return (int)result.Tables[0].Rows[0][0] != 0;
        }


        /// <inheritdoc/>
        public void DeleteReviewSystem(int reviewSystemId)
        {
            // Runs without reading a result, so nothing tells the caller whether a row matched the
            // id.
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteReviewSystem", new Dictionary<string, object>
            {
                { "@Id", reviewSystemId }
            });
        }

        /// <summary>
        /// Keeps empty and null column text away from the serializer. For reference types such as
        /// string and LanguageStringData, the result is then null.
        /// </summary>
        private T deserialize<T>(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return default;
            }
            else
            {
                return objectSerializer.Deserialize<T>(text, true);
            }
        }


        /// <inheritdoc/>
        protected override string[] ServiceNames { get; } = new[] { "welvanix.technologies.reviewSystemStorage" };
    }
}
