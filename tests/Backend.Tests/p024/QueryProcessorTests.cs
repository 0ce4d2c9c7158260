using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.services.query;
using Xunit;

namespace Backend.Tests.p024
{
    public class QueryProcessorTests
    {
        private static bool matches(QueryProcessor processor, QueryData query) => ((InMemoryQueryResult)processor.ProcessQuery(query)).Result;
        private static QueryData value(int operation, string name, string value) => new QueryData { Operation = operation, Name = name, Value = value };

        [Fact]
        public void ResourcesAreFilteredByFieldsPropertiesObjectTypeAndLogic()
        {
            var resources = new InMemoryResourceQueryProcessor(null, new ResourceData
            {
                Uri = "fs://srv/data", Name = "data", ObjectType = ObjectTypes.FileSystemDirectory,
                Properties = new[] { new PropertyData { Name = "owner", Values = new[] { "alice" } } }
            });

            Assert.True(matches(resources, new QueryData
            {
                Operation = QueryData.AndOperation,
                FirstOperand = value(QueryData.ValueStartsWithOperation, "ResourceUri", "FS://SRV"),
                SecondOperand = new QueryData { Operation = QueryData.ObjectTypeOperation, ObjectTypes = new[] { ObjectTypes.FileSystemDirectory } }
            }));
            Assert.True(matches(resources, value(QueryData.ValueEqualOperation, "owner", "alice")));
            Assert.False(matches(resources, new QueryData { Operation = QueryData.NotOperation, FirstOperand = value(QueryData.ValueContainsOperation, "ResourceName", "at") }));
            Assert.False(matches(resources, new QueryData { Operation = QueryData.ObjectTypeOperation, ObjectTypes = new[] { ObjectTypes.DirectoryUser } }));
            // An operation the processors do not know gives no result.
            Assert.Null(resources.ProcessQuery(new QueryData { Operation = 0x00100000 }));
        }

        [Fact]
        public void AccountsAreFilteredByReferencesAndState()
        {
            var serializer = new JsonObjectSerializerService();
            var accounts = new InMemoryAccountQueryProcessor(serializer, 1, null, new AccountData
            {
                Id = 4, Name = "alice", IsActive = true,
                AccountReferences = new[] { new AccountReferenceData { Id = "S-1-5-21-1-2-3-1105", Type = 1 }, new AccountReferenceData { Id = "alice@dom1.local", Type = 3 } }
            });

            Assert.True(matches(accounts, new QueryData { Operation = QueryData.ValueInListOperation, Name = "AccountReferenceValue", Values = new[] { "S-1-5-32-544", "S-1-5-21-1-2-3-1105" } }));
            // The reference type is looked up on every reference, not only on the first.
            Assert.True(matches(accounts, value(QueryData.ValueEqualOperation, "AccountReferenceType", "3")));
            // The account cache asks for a reference object serialized with type information, any of the account's.
            Assert.True(matches(accounts, new QueryData { Operation = QueryData.ValueInListOperation, Name = "AccountReferenceObject", Values = new[] { serializer.Serialize(new AccountReferenceData { Id = "alice@dom1.local", Type = 3 }) } }));
            Assert.False(matches(accounts, new QueryData
            {
                Operation = QueryData.OrOperation,
                FirstOperand = value(QueryData.ValueEqualOperation, "AccountName", "bob"),
                SecondOperand = value(QueryData.ValueEqualOperation, "AccountIsActive", "False")
            }));
            // The field value is the left operand: id 4 is less than 5 and not greater.
            Assert.True(matches(accounts, value(QueryData.ValueNumberLessOperation, "AccountId", "5")));
            Assert.False(matches(accounts, value(QueryData.ValueNumberGreaterOperation, "AccountId", "5")));
        }
    }
}
