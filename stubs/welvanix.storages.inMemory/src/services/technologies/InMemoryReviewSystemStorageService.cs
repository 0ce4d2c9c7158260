// Stand-in for SQL Server: the review systems in memory, in place of 028's MsSqlReviewSystemStorageService.
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.interfaces.review;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>Review systems by id.</summary>
    public sealed class InMemoryReviewSystemStorageService : InMemoryStorageService, IReviewSystemStorage
    {
        private readonly Dictionary<int, ReviewSystemData> reviewSystems = new Dictionary<int, ReviewSystemData>();

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.reviewSystemStorage" };

        public int[] GetReviewSystemIds()
        {
            lock (access)
                return reviewSystems.Keys.ToArray();
        }

        public ReviewSystemData[] GetReviewSystems(int[] reviewSystemIds)
        {
            lock (access)
                return reviewSystemIds.Where(reviewSystems.ContainsKey).Select(id => Copy(reviewSystems[id])).ToArray();
        }

        public int AddReviewSystem(ReviewSystemData reviewSystem)
        {
            var stored = Copy(reviewSystem);
            stored.Id = (int)NextId("technologies.reviewSystems");
            lock (access)
                reviewSystems[stored.Id] = stored;
            return stored.Id;
        }

        public bool UpdateReviewSystem(ReviewSystemData reviewSystem)
        {
            lock (access)
            {
                if (!reviewSystems.ContainsKey(reviewSystem.Id))
                    return false;
                reviewSystems[reviewSystem.Id] = Copy(reviewSystem);
                return true;
            }
        }

        public void DeleteReviewSystem(int reviewSystemId)
        {
            lock (access)
                reviewSystems.Remove(reviewSystemId);
        }
    }
}
