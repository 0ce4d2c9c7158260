/*
 * Describes one node of a query expression. Operation holds a bit flag, and FirstOperand and
 * SecondOperand let a node refer to two further nodes, so queries nest as a tree. Values,
 * ObjectTypes and ConstantValue carry the data for list, object type and constant operations.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.query
{
	[PocoClass]
	public sealed class QueryData
	{
		/// <summary>
		/// Each single operation uses its own bit, so a node's kind can be tested with a bitwise
		/// AND.
		/// </summary>
		public const int ConstantOperation = 0x00000001;

		public const int NotOperation = 0x00000002;

		public const int AndOperation = 0x00000004;

		public const int OrOperation = 0x00000008;

		public const int ObjectTypeOperation = 0x00000010;

		public const int ValueInListOperation = 0x00000020;

		/// <summary>
		/// Mask of all eleven value comparison flags, equal to 0xDFF00. (Operation &amp;
		/// ValueOperation) != 0 tests whether a node compares a value. ValueInListOperation (0x20)
		/// is not included.
		/// </summary>
		public const int ValueOperation = ValueEqualOperation | ValueNotEqualOperation | ValueContainsOperation
										  | ValueNumberGreaterOperation | ValueNumberGreaterOrEqualOperation | ValueNumberLessOperation | ValueNumberLessOrEqualOperation
										  | ValueNumberAnyBitPresentOperation | ValueNumberAllBitsPresentOperation
										  | ValueStartsWithOperation | ValueEndsWithOperation;

		public const int ValueEqualOperation = 0x00000100;

		public const int ValueNotEqualOperation = 0x00000200;

		public const int ValueContainsOperation = 0x00000400;

		public const int ValueNumberGreaterOperation = 0x00000800;

		public const int ValueNumberGreaterOrEqualOperation = 0x00001000;

		public const int ValueNumberLessOperation = 0x00002000;

		public const int ValueNumberLessOrEqualOperation = 0x00004000;

		public const int ValueNumberAnyBitPresentOperation = 0x00008000;

		public const int ValueNumberAllBitsPresentOperation = 0x00010000;

		public const int ValueStartsWithOperation = 0x00040000;

		public const int ValueEndsWithOperation = 0x00080000;

		public int Operation { get; set; }

		public bool ConstantValue { get; set; }

		public string Name { get; set; }

		public string Value { get; set; }

		public string[] Values { get; set; }

		public int[] ObjectTypes { get; set; }

		public QueryData FirstOperand { get; set; }

		public QueryData SecondOperand { get; set; }
	}
}
