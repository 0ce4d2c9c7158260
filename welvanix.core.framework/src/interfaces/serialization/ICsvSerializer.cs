/*
 * Converts between CSV content and a table of rows of cell objects, with row and cell separators
 * given per call. Byte-array overloads take an explicit Encoding, while the stream overloads work
 * on a supplied StreamReader or StreamWriter and take no Encoding.
 */
using welvanix.core.framework.interfaces.services;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace welvanix.core.framework.interfaces.serialization
{
   public interface ICsvSerializer : IFeature
   {
      IEnumerable<IEnumerable<object>> Deserialize(byte[] fileContent, string rowSeparator, string cellSeparator, Encoding fileEncoding);
      byte[] Serialize(IEnumerable<IEnumerable<object>> table, string rowSeparator, string cellSeparator, Encoding fileEncoding);
      IEnumerable<IEnumerable<object>> Deserialize(StreamReader streamReader, string rowSeparator, string cellSeparator);
      void Serialize(IEnumerable<IEnumerable<object>> table, string rowSeparator, string cellSeparator, StreamWriter streamWriter);
   }
}
