/*
 * Feature for reading, writing and deleting access right categories, each addressed by an int id,
 * and for listing them all.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.interfaces
{
    public interface IAccessRightCategoryStorage : IFeature
    {
        AccessRightCategoryData[] GetAccessRightCategories();
        AccessRightCategoryData GetAccessRightCategory(int id);
        void SetAccessRightCategory(int id, AccessRightCategoryData category);
        void DeleteAccessRightCategory(int id);
    }
}
