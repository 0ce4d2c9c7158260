/*
 * Wraps a data reader together with the command and connection it was produced from, so a caller
 * can stream rows and release all three with one Dispose. Every IDataReader member forwards to the
 * inner reader unchanged and keeps no state of its own, so position and results always match the
 * inner reader. Only Dispose adds behavior, releasing reader, command and connection in that
 * order.
 */
namespace welvanix.core.framework.services.database
{
    using System;
    using System.Data;

    public sealed class DataStreamReader(IDisposable connection, IDisposable command, IDataReader internalDataReader) : IDataReader
    {
        /// <summary>
        /// The wrapper takes over disposal of the connection and command passed in; the caller must
        /// not dispose them separately while still reading.
        /// </summary>
        private readonly IDisposable connection = connection;
        private readonly IDisposable command = command;
        private readonly IDataReader internalDataReader = internalDataReader;

        /// <summary>
        /// The reader is released first, then the command that produced it, then the connection
        /// both used. Each Dispose is called again if the wrapper is disposed twice.
        /// </summary>
        public void Dispose()
        {
            internalDataReader.Dispose();
            command.Dispose();
            connection.Dispose();
        }

        public string GetName(int i)
        {
            return internalDataReader.GetName(i);
        }

        public string GetDataTypeName(int i)
        {
            return internalDataReader.GetDataTypeName(i);
        }

        public Type GetFieldType(int i)
        {
            return internalDataReader.GetFieldType(i);
        }

        public object GetValue(int i)
        {
            return internalDataReader.GetValue(i);
        }

        public int GetValues(object[] values)
        {
            return internalDataReader.GetValues(values);
        }

        public int GetOrdinal(string name)
        {
            return internalDataReader.GetOrdinal(name);
        }

        public bool GetBoolean(int i)
        {
            return internalDataReader.GetBoolean(i);
        }

        public byte GetByte(int i)
        {
            return internalDataReader.GetByte(i);
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            return internalDataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        }

        public char GetChar(int i)
        {
            return internalDataReader.GetChar(i);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            return internalDataReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        }

        public Guid GetGuid(int i)
        {
            return internalDataReader.GetGuid(i);
        }

        public short GetInt16(int i)
        {
            return internalDataReader.GetInt16(i);
        }

        public int GetInt32(int i)
        {
            return internalDataReader.GetInt32(i);
        }

        public long GetInt64(int i)
        {
            return internalDataReader.GetInt64(i);
        }

        public float GetFloat(int i)
        {
            return internalDataReader.GetFloat(i);
        }

        public double GetDouble(int i)
        {
            return internalDataReader.GetDouble(i);
        }

        public string GetString(int i)
        {
            return internalDataReader.GetString(i);
        }

        public decimal GetDecimal(int i)
        {
            return internalDataReader.GetDecimal(i);
        }

        public DateTime GetDateTime(int i)
        {
            return internalDataReader.GetDateTime(i);
        }

        public IDataReader GetData(int i)
        {
            return internalDataReader.GetData(i);
        }

        public bool IsDBNull(int i)
        {
            return internalDataReader.IsDBNull(i);
        }

        public int FieldCount => internalDataReader.FieldCount;

        public object this[int i] => internalDataReader[i];

        public object this[string name] => internalDataReader[name];

        /// <summary>
        /// Close only closes the inner reader. The command and connection stay open until Dispose,
        /// so callers that only call Close keep the connection.
        /// </summary>
        public void Close()
        {
            internalDataReader.Close();
        }

        public DataTable GetSchemaTable()
        {
            return internalDataReader.GetSchemaTable();
        }

        /// <summary>
        /// Moves the inner reader to its next result set, for batches that return several tables.
        /// </summary>
        public bool NextResult()
        {
            return internalDataReader.NextResult();
        }

        /// <summary>
        /// Advances the inner reader one row; rows are not buffered here, so each call reads from
        /// the open connection.
        /// </summary>
        public bool Read()
        {
            return internalDataReader.Read();
        }

        public int Depth => internalDataReader.Depth;

        public bool IsClosed => internalDataReader.IsClosed;

        public int RecordsAffected => internalDataReader.RecordsAffected;
    }
}
