using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.interfaces.review;

namespace welvanix.technologies.core.services.review
{
    /// <summary>
    /// Defines a service that adds builtin review systems to the database.
    /// </summary>
    public sealed class BuiltinReviewSystemsService : Service
    {
        #region Dependencies
        /// <summary>
        /// Gets or sets the review system storage.
        /// </summary>
        /// <value>
        /// The review system storage.
        /// </value>
        [InjectedService(RunLevel.Activate)]
        private IReviewSystemStorage reviewSystemStorage;
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void Activate()
        {
            base.Activate();
            // The built-in review systems are added only while storage holds none at all. If a
            // single review system exists, nothing is seeded.
            if (this.reviewSystemStorage.GetReviewSystemIds().Length == 0)
            {
                // Every built-in system uses a constant true query, so it matches every item. The
                // first has no paging and returns all items. The rest differ only in their paging
                // count.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemAll.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemAllDescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 1000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 1000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 5000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 5000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 10000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 10000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 20000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 20000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 50000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 50000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 100000 and then 200000 items. Two AddReviewSystem calls share this
                // line.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOOOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOOOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 100000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                }); this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOOOOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOOOOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 200000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
                // Paged at 500000 items, the largest of the set.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = Constants.LanguageConstants.ReviewSystemOOOOOOOO.ToLanguageString(),
                    Description = Constants.LanguageConstants.ReviewSystemOOOOOOOODescription.ToLanguageString(),
                    Type = ReviewSystemType.Query,
                    Builtin = true,
                    StorageQuery = new StorageQueryData()
                    {
                        Paging = new QueryResultPagingData() { Count = 500000 },
                        Query = new QueryData()
                        {
                            Operation = QueryData.ConstantOperation,
                            ConstantValue = true
                        }
                    }
                });
            }
        }
        #endregion
    }
}
