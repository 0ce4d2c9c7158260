/*
 * Bundles the modification history of one object, found by URI, system and technology, with user
 * comments and their authors. StartIndex and TotalModifyDocumentationCount are set separately and
 * are not derived from the ModifyDocumentations array.
 */
using welvanix.core.framework.data.userManagement;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.core.data.documentation
{
    public sealed class ObjectDocumentationData
    {
        public string ObjectUri { get; set; }
        public int SystemId { get; set; }
        public int TechnologyId { get; set; }
        public int StartIndex { get; set; }
        public int TotalModifyDocumentationCount { get; set; }
        public ModifyDocumentationData[] ModifyDocumentations { get; set; }
        public CommentData[] UserComments { get; set; }
        public WelvanixAccountInformationData[] CommentUsers { get; set; }
    }
}
