/*
 * Serializes a small table to CSV and reads it back, checking that line breaks, separators, quotes
 * and an empty cell inside cells survive the round trip.
 */
using System.Linq;
using System.Text;
using welvanix.core.framework.services.serialization;
using Xunit;

namespace Backend.Tests.p009
{
    public class CsvSerializerTests
    {
        [Fact]
        public void CellsWithLineBreaksSeparatorsAndQuotesComeBackUnchanged()
        {
            var csv = new CsvSerializerService();
            // Cells hold a CRLF, the ; separator with quotes, a fully quoted value and an empty
            // last cell.
            var table = new[] { new[] { "two\r\nlines", "say \"hi\"; then go", "\"quoted\"" }, new[] { "next", "row", "" } };

            var rows = csv.Deserialize(csv.Serialize(table, "\r\n", ";", Encoding.UTF8), "\r\n", ";", Encoding.UTF8);

            // Deserialize returns untyped cells, so each row is cast to strings before it is
            // compared.
            Assert.Equal(table, rows.Select(row => row.Cast<string>().ToArray()));
        }
    }
}
