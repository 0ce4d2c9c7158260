/*
 * Bundles documentation entries of modify actions with user comments and the account information
 * of the users who wrote them, as three separate arrays.
 */
using welvanix.core.framework.data.userManagement;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.core.data.documentation
{
    public sealed class ModificationDocumentationData
    {
        public ModifyDocumentationData[] ModifyDocumentations { get; set; }
        public CommentData[] UserComments { get; set; }
        public WelvanixAccountInformationData[] CommentUsers { get; set; }
    }
}
