/*
 * Stores review systems: list their ids, read several by id, add one and get its int id, update
 * one with a bool result, and delete one by id.
 */
namespace welvanix.technologies.core.interfaces.review
{
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.review;

    public interface IReviewSystemStorage : IFeature
    {
        public int[] GetReviewSystemIds();

        public ReviewSystemData[] GetReviewSystems(int[] reviewSystemIds);

        public int AddReviewSystem(ReviewSystemData reviewSystem);

        public bool UpdateReviewSystem(ReviewSystemData reviewSystem);

        public void DeleteReviewSystem(int reviewSystemId);
    }
}
