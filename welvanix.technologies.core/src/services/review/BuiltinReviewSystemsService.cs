/*
 * On activation, seeds the review system storage with nine built-in review systems, but only when
 * the storage holds none at all. All nine are of type DIRECT and flagged Builtin. Each uses a
 * constant query with value true. The first has no paging; the others cap the result count at
 * 1000, 5000, 10000, 20000, 50000, 100000, 200000 and 500000. The storage is injected at
 * RunLevel.Activate, so it is ready when Activate runs.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.services.localization;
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
            // The base activation runs before the storage is read.
            base.Activate();
            // The guard is all-or-nothing. Any stored review system, built-in or not, suppresses
            // seeding, so later activations add nothing. Deleting one built-in system does not
            // bring it back while others remain.
            if (this.reviewSystemStorage.GetReviewSystemIds().Length == 0)
            {
                // The unrestricted system: a constant true query with no Paging, so nothing limits
                // the number of matching items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpAll.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpAllDescription.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Same constant query, with Paging.Count 1000 capping the result. Which items fall
                // inside the cap depends on the storage's ordering, which this code does not set.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop1000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop1000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Cap of 5000 items; only the Count and the language strings differ from the
                // previous entry.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop5000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop5000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Cap of 10000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop10000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop10000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Cap of 20000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop20000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop20000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Cap of 50000 items.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop50000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop50000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Cap of 100000 items. The statement ending on the following line is directly
                // followed, on that same line, by the call that adds the 200000 cap entry.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop100000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop100000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop200000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop200000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
                // Last and largest cap, 500000 items. If a call throws partway through the list,
                // the entries already added remain, and the emptiness guard then stops any later
                // activation from adding the rest.
                this.reviewSystemStorage.AddReviewSystem(new ReviewSystemData()
                {
                    Name = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop500000.ToLanguageString(),
                    Description = TechnologyLanguageStringResourceService.TechnologyAutoCleanUpTop500000Description.ToLanguageString(),
                    Type = ReviewSystemTypes.DIRECT,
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
