/*
 * Converts between a table of cell values and delimited text, with row and cell separators chosen
 * by the caller. Reading cuts the text into lines on the row separator without regard to quotes.
 * splitCells then parses each line and reports a quoted cell still open at its end, and
 * Deserialize pulls the following lines into that cell, putting the row separator back. Writing
 * quotes any cell holding a separator or a double quote and escapes inner quotes as
 * backslash-quote, the form splitCells undoes. The byte-array overloads wrap the stream overloads
 * with a memory stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using welvanix.core.framework.interfaces.serialization;

// ReSharper disable CommentTypo

namespace welvanix.core.framework.services.serialization
{
    /// <inheritdoc cref="ICsvSerializer" />
    public sealed class CsvSerializerService : Service, ICsvSerializer
    {
        /// <inheritdoc />
        public IEnumerable<IEnumerable<object>> Deserialize(byte[] fileContent, string rowSeparator, string cellSeparator, Encoding fileEncoding)
        {
            // The stream overload returns a fully built list, so disposing the reader on return
            // loses nothing.
            using (var fileContentStream = new MemoryStream(fileContent))
            using (var fileContentReader = new StreamReader(fileContentStream, fileEncoding))
                return this.Deserialize(fileContentReader, rowSeparator, cellSeparator);
        }

        /// <inheritdoc />
        public byte[] Serialize(IEnumerable<IEnumerable<object>> table, string rowSeparator, string cellSeparator, Encoding fileEncoding)
        {
            // A null encoding falls back to the StreamWriter default; the stream overload flushes
            // before ToArray reads the bytes.
            using (var fileContentStream = new MemoryStream())
            using (StreamWriter fileContentWriter = fileEncoding == null ? 
                new StreamWriter(fileContentStream) : new StreamWriter(fileContentStream, fileEncoding))
            {
                this.Serialize(table, rowSeparator, cellSeparator, fileContentWriter);
                return fileContentStream.ToArray();
            }
        }

        /// <inheritdoc />
        public IEnumerable<IEnumerable<object>> Deserialize(StreamReader streamReader, string rowSeparator, string cellSeparator)
        {
            var fileRows = splitRows(streamReader, rowSeparator);

            var resultData = new List<List<object>>(fileRows.Count);
            for (var rowIndex = 0; rowIndex < fileRows.Count; rowIndex++)
            {
                var fileRow = fileRows[rowIndex];
                var fileRowCells = new List<object>();
                var rowIncomplete = false;
                { // loop through continued rows with line breaks
                    do {
                        if (rowIncomplete)
                        {
                            fileRow = fileRows[rowIndex];

                            var rowContinuedCells = splitCells(fileRow, cellSeparator, true, out rowIncomplete);
                            // A blank continuation line comes back as one empty cell, so it still
                            // adds a row separator to the open cell.
                            if (fileRowCells.Count > 0 && rowContinuedCells.Count > 0)
                            {
                                // append continued row line break
                                fileRowCells[fileRowCells.Count - 1] +=
                                    rowSeparator + rowContinuedCells[0].TrimEnd();

                                fileRowCells.AddRange(rowContinuedCells.Skip(1));
                            }
                        }
                        else
                            fileRowCells.AddRange(splitCells(fileRow, cellSeparator, false, out rowIncomplete));
                    } while (rowIncomplete && ++rowIndex < fileRows.Count);
                }
                // Lines that yield no cells, such as empty lines, are dropped.
                if (fileRowCells.Count > 0)
                    resultData.Add(fileRowCells);
            }
            return resultData;
        }

        /// <inheritdoc />
        public void Serialize(IEnumerable<IEnumerable<object>> table, string rowSeparator, string cellSeparator, StreamWriter streamWriter)
        {
            // Every row, the last included, ends with rowSeparator; splitRows adds no empty
            // trailing row for it.
            foreach (var row in table)
            {
                var first = true;
                foreach (var cell in row)
                {
                    if (!first)
                        streamWriter.Write(cellSeparator);
                    first = false;

                    // Null and DBNull both become an empty cell.
                    var resultCell = cell == null || cell.Equals(System.DBNull.Value) ? null : System.Convert.ToString(cell);
                    if (!string.IsNullOrEmpty(resultCell))
                    {
                        // escape cells with cell or row separator, quote chars or multiline cells
                        if (resultCell.Contains(cellSeparator) || resultCell.Contains(rowSeparator) || resultCell.Contains("\""))
                            streamWriter.Write("\"" + resultCell.Replace("\"", "\\\"") + "\"");
                        else
                            streamWriter.Write(resultCell);
                    }
                }
                streamWriter.Write(rowSeparator);
            }
            streamWriter.Flush();
        }

        #region Helpers

        /// <summary>
        /// Reads one character at a time and, after each, checks whether the buffer ends with the
        /// row separator; on a match the separator is cut off and the line stored. Example:
        /// "a\r\nb\r\n" with "\r\n" gives ["a","b"], while an empty line in the middle gives an
        /// empty entry.
        /// </summary>
        private List<string> splitRows(StreamReader streamReader, string rowSeparator)
        {
            var rows = new List<string>();

            var currentRow = new StringBuilder();
            while (!streamReader.EndOfStream)
            {
                // read next character
                currentRow.Append((char)streamReader.Read());

                // detect row separator in tail of current row
                var rowSeparatorCompareStart = currentRow.Length - rowSeparator.Length;
                // Compares from the last separator character backwards; an index still at zero or
                // above afterwards means no match.
                var rowSeparatorCompareIndex = rowSeparator.Length - 1;
                while (rowSeparatorCompareIndex >= 0 && rowSeparatorCompareStart >= 0)
                {
                    if (rowSeparator[rowSeparatorCompareIndex] != currentRow[rowSeparatorCompareStart + rowSeparatorCompareIndex])
                        break;

                    rowSeparatorCompareIndex--;
                }

                if (rowSeparatorCompareStart < 0 || rowSeparatorCompareIndex >= 0)
                    continue;

                // add completed current row than start a new row
                currentRow.Length = rowSeparatorCompareStart;
                rows.Add(currentRow.ToString());
                currentRow.Clear();
            }

            // add last row without trailing row separator
            if (currentRow.Length > 0)
                rows.Add(currentRow.ToString());

            return rows;
        }

        /// <summary>
        /// Parses one line into trimmed cells. With continuedRow set, the line begins inside a
        /// quoted cell left open by the previous line, so no opening quote is expected.
        /// rowIncomplete reports a quoted cell running past the line end. Example with ",":
        /// x,"a\"b", y gives ["x", a"b, "y"], and the backslash before the inner quote is dropped.
        /// </summary>
        private List<string> splitCells(string row, string cellSeparator, bool continuedRow, out bool rowIncomplete)
        {
            var result = new List<string>();
            var cellStartIndex = 0;
            var cell = new StringBuilder();
            // Stays true only when the loop never runs, that is for an empty continuation line.
            rowIncomplete = continuedRow;
            
            while (cellStartIndex < row.Length)
            {
                rowIncomplete = false;
                if (!continuedRow && row.IndexOf(cellSeparator, cellStartIndex, StringComparison.Ordinal) == cellStartIndex)
                {
                    // add current cell
                    result.Add(cell.ToString().Trim());
                    cell.Length = 0;

                    // skip cell separator
                    cellStartIndex += cellSeparator.Length;
                }
                else if (continuedRow || cell.Length == 0 && row[cellStartIndex] == '"')
                {
                    // completing quoted cell started in previous row
                    if (continuedRow)
                        continuedRow = false;
                    else
                        cellStartIndex++; // skip quote char

                    // detect quote end
                    while (cellStartIndex < row.Length
                        && (row[cellStartIndex] != '"' || cellStartIndex > 0 && row[cellStartIndex - 1] == '\\'))
                    {
                        // drop escape char of escaped quote
                        if (row[cellStartIndex] == '"' && cell.Length > 0)
                            cell.Length--;
                        cell.Append(row[cellStartIndex++]);
                    }
                    if (cellStartIndex >= row.Length)
                    {
                        // completion of quoted cell in next row
                        rowIncomplete = true;
                        // Only the start is trimmed because the cell continues on the next line;
                        // Deserialize trims the end of that continued part.
                        result.Add(cell.ToString().TrimStart());
                        return result;
                    }

                    // add current cell
                    result.Add(cell.ToString().Trim());
                    cell.Length = 0;

                    // skip quote char
                    cellStartIndex++;

                    // seek cell separator
                    while (cellStartIndex < row.Length
                        && row.IndexOf(cellSeparator, cellStartIndex, StringComparison.Ordinal) > cellStartIndex)
                    {
                        // Characters between a closing quote and the next cell separator are
                        // skipped and not kept in any cell.
                        cellStartIndex++;
                    }

                    // skip cell separator
                    cellStartIndex += cellSeparator.Length;
                    
                }
                else
                {
                    // current cell content
                    cell.Append(row[cellStartIndex++]);
                }
            }
            
            // A trailing cell separator yields a final empty cell, so a,b, gives ["a","b",""]; a
            // quoted last cell was already added in the loop.
            if (cell.Length > 0 || row.EndsWith(cellSeparator, StringComparison.Ordinal))
                result.Add(cell.ToString().Trim());
            else if (result.Count == 0 & continuedRow)
                result.Add(string.Empty);

            return result;
        }

        #endregion
    }
}
