/*
 * Lists an Unknown value and five numbered SetInheritanceCase values.
 */
namespace welvanix.core.framework.services.io
{
   public enum LastActionEnum
   {
      Unknown,
      SetInheritanceCase1,
      SetInheritanceCase2,
      SetInheritanceCase3,
      SetInheritanceCase4,
      SetInheritanceCase5
   }
}
