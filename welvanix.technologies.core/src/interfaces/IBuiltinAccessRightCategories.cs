/*
 * Feature that supplies the built-in access right categories as an array.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.interfaces
{
    public interface IBuiltinAccessRightCategories : IFeature
    {
        AccessRightCategoryData[] GetBuiltinCategories();
    }
}
