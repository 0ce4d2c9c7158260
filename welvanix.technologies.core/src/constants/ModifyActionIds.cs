/*
 * Integer ids for object, membership, ACL and script modify actions, plus a lookup from each id to
 * the language resource id of its label.
 */
using welvanix.core.framework.attributes;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.constants {
    [PocoClass]
    public static class ModifyActionIds {
        public const Int32 CreateObject = 40;
        public const Int32 DeleteObject = 41;
        public const Int32 MoveObject = 42;
        public const Int32 ChangeGroupMembers = 50;
        public const Int32 ChangeObjectProperties = 51;
        public const Int32 ChangeObjectAcl = 52;
        public const Int32 ChangeObjectAclInheritance = 53;
        public const Int32 ExecuteScriptCode = 200;
        public const Int32 ExecuteScript = 201;

        /// <summary>
        /// Holds one entry per constant: ids 40 to 53 map to the id plus 500, while 200 and 201 map
        /// to 554 and 555. The indexer throws KeyNotFoundException for an unlisted id.
        /// </summary>
        public static readonly Dictionary<Int32, Int32> ActionLanguageResourceIds = new Dictionary<Int32, Int32>() {
            { CreateObject, 540 },
            { DeleteObject, 541 },
            { MoveObject, 542 },
            { ChangeGroupMembers, 550 },
            { ChangeObjectProperties, 551 },
            { ChangeObjectAcl, 552 },
            { ChangeObjectAclInheritance, 553 },
            { ExecuteScriptCode, 554 },
            { ExecuteScript, 555 },
        };
    }
}
