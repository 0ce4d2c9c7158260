/*
 * Contract pairing IsResponsible, which takes a parent ACE, its access right and a child object
 * type, with CalculateChildAces, which also receives both ACLs.
 */
using welvanix.core.framework.data.io;

namespace welvanix.technologies.fileSystem.connector.childAcesCalculator
{
    public interface IChildAcesCalculator
    {
        bool IsResponsible(AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType);

        ChildAcesCalculationResultData CalculateChildAces(AccessControlListData parentAcl, AccessControlListData childAcl, AccessControlListEntryData parentAce, int parentAceAccessRight, int childObjectType);
    }
}
