// Stand-in for SQL Server: the access right categories in memory, in place of 028's MsSqlAccessRightCategoryStorageService.
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.interfaces;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Categories by id, handed out in display order; the builtin ones are stored when the storage starts. Id 0 adds a
    /// category, a builtin one under the id its name already has.
    /// </summary>
    public sealed class InMemoryAccessRightCategoryStorageService : InMemoryStorageService, IAccessRightCategoryStorage
    {
        private readonly Dictionary<int, AccessRightCategoryData> categories = new Dictionary<int, AccessRightCategoryData>();

        [InjectedService(RunLevel.Activate)] private IBuiltinAccessRightCategories builtinAccessRightCategories;

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.accessRightCategoryStorage" };

        public AccessRightCategoryData[] GetAccessRightCategories()
        {
            lock (access)
                return categories.Values.OrderBy(category => category.DisplayOrder).Select(Copy).ToArray();
        }

        public AccessRightCategoryData GetAccessRightCategory(int id)
        {
            lock (access)
                return categories.TryGetValue(id, out var category) ? Copy(category) : null;
        }

        public void SetAccessRightCategory(int id, AccessRightCategoryData category)
        {
            var stored = Copy(category);
            lock (access)
            {
                if (id == 0)
                    id = category.IsBuiltin ? categories.Values.FirstOrDefault(known => known.IsBuiltin && known.Name == category.Name)?.Id ?? 0 : 0;
                stored.Id = id == 0 ? (int)NextId("technologies.categories") : id;
                categories[stored.Id] = stored;
            }
        }

        public void DeleteAccessRightCategory(int id)
        {
            lock (access)
                categories.Remove(id);
        }

        protected override void Activate()
        {
            base.Activate();
            foreach (var category in builtinAccessRightCategories.GetBuiltinCategories())
                SetAccessRightCategory(0, category);
        }
    }
}
