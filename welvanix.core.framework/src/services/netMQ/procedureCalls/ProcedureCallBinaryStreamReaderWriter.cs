/*
 * Carries procedure calls over a pair of streams as length-prefixed binary frames. Each frame
 * holds a 4-byte length, the procedure id without a type tag, and then each parameter with a
 * one-byte type tag. A background thread started by the constructor runs receiveMessages, which
 * calls receiveMessage to build frames from inputStream, queues decoded calls in receivedRpcs and
 * signals rpcReceived. ReadProcedureCall takes calls from that queue on the caller's thread, while
 * WriteProcedureCall encodes a whole frame in memory and writes it under a lock on outputStream.
 * stopReceiving is the shared stop flag, set by Close, by read errors and by long runs of empty
 * reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;


using Newtonsoft.Json;


namespace welvanix.core.framework.services.netMQ.procedureCalls
{


public sealed class ProcedureCallBinaryStreamReaderWriter<TProcedureId>
    : IProcedureCallStreamReader<TProcedureId>
    , IProcedureCallStreamWriter<TProcedureId>
{
//##################################################################################################################

    public ProcedureCallBinaryStreamReaderWriter(Stream inputStream, Stream outputStream, string streamName = null, Func<Action, string, Thread> threadCreator = null, Action<string> logDiagnostic = null)
    {
    this.StreamName = streamName;
    this.inputStream = inputStream;
    this.outputStream = outputStream;
    this.logDiagnostic = logDiagnostic;

        // Receiving starts inside the constructor, before any reader exists; frames received early
        // wait in receivedRpcs. The default creator builds a plain thread, and the stream name is
        // passed only to a custom creator.
        var thread = (threadCreator ?? ((action, name) => new Thread(() => action()))).Invoke(receiveMessages, streamName);

        // As a background thread, it does not keep the process alive.
        thread.IsBackground = true;
        thread.Start();
    }


    public ProcedureCallData<TProcedureId> ReadProcedureCall(WaitHandle cancel)
    {
    var handle = -1;

        // A non-empty queue skips the wait and leaves handle at -1. Otherwise the wait lasts up to
        // 10 seconds: 0 means a call arrived, 1 means stopped, 2 means cancel, and
        // WaitHandle.WaitTimeout means the method returns null.
        if ((receivedRpcs.Count > 0) || ((handle = WaitHandle.WaitAny(new WaitHandle[] { this.rpcReceived, this.stopReceiving, cancel }, 10000)) == 0))
        {
        ProcedureCallData<TProcedureId> message;

                // The dequeue can still fail if another reader emptied the queue first; execution
                // then falls through and returns null.
                if (this.receivedRpcs.TryDequeue(out message))
                {
                    return message;
                }
        }
        if (handle == 1)
        {
            this.logDiagnostic?.Invoke($@"Reading stopped!");
            // Throwing on stop lets a read loop tell a dead stream apart from a timeout or
            // cancellation, both of which return null.
            throw new IOException("stopped");
        }
        if (handle == 2)
        {
            this.logDiagnostic?.Invoke($@"Reading canceled!");
        }
    return null;
    }


    public string StreamName { get; }


    public void Close()
    {
    this.stopReceiving.Set();
        this.inputStream?.Close();
        // Closing under the writer lock keeps the close from cutting into a frame that is being
        // written.
        lock (this.outputStream)
        {
        this.outputStream.Close();
        }
    }


    public void Dispose()
    {
        this.Close();
        this.rpcReceived.Dispose();
        this.inputStream?.Dispose();
        this.outputStream?.Dispose();
    }


    public void WriteProcedureCall(ProcedureCallData<TProcedureId> procedureCall)
    {
    byte[] data;

        using (var dataStream = new MemoryStream(512))
        {
            // The first 4 bytes are reserved for the length, which is only known once all values
            // are encoded.
            dataStream.SetLength(4);
            dataStream.Position = dataStream.Length;
            // The procedure id is written without a type byte; the reader restores it using
            // typeIdMapping for TProcedureId.
            this.writeValue(dataStream, procedureCall.ProcedureId, false);
                foreach (var parameterValue in procedureCall.Params)
                {
                    this.writeValue(dataStream, parameterValue, true);
                }
            data = dataStream.ToArray();
        }
        // The length excludes its own 4 bytes. For example, an int id and one int parameter give 4
        // + 4 + 1 + 4 = 13 bytes, so the length field holds 9.
        BitConverter.GetBytes(data.Length - 4).CopyTo(data, 0);

        // The lock keeps frames from concurrent writers from interleaving on the stream.
        lock (this.outputStream)
        {
            this.outputStream.Write(data, 0, data.Length);
            this.outputStream.Flush();
        }

        // Large frames are still sent; the size is only logged, and only after the write.
        if (data.Length > (1024 * 1024 * 64))
        {
            this.logDiagnostic?.Invoke($@"Sending very large RPC message with {data.Length} bytes. Try to redesign the application to avoid such large messages!");
        }
    }


    private void receiveMessages()
    {

        try
        {
            // The loop ends when stopping is requested, the stream stops being readable, or an
            // exception sets stopReceiving.
            while (!this.stopReceiving.WaitOne(0) && this.inputStream.CanRead)
            {
            var procedureCall = this.receiveMessage();

                if (procedureCall != null)
                {
                    this.receivedRpcs.Enqueue(procedureCall);
                    // rpcReceived is an AutoResetEvent, so several queued calls may produce one
                    // signal; the reader checks the queue count first for that reason.
                    this.rpcReceived.Set();
                }
            }
        }
        catch (Exception ex)
        {
            this.logDiagnostic?.Invoke($@"Error while receiving messages: {ex}");
            this.stopReceiving.Set();
        }
    }


    private ProcedureCallData<TProcedureId> receiveMessage()
    {
    int result;

    // Bytes left over from the previous frame are counted, so a frame that was already complete is
    // parsed without another read.
    var bufferLength = (int)this.readBytes.Length;

        for (;;)
        {
            // At least 4 bytes are needed before the length prefix can be read.
            if (bufferLength > 3)
            {
            var buffer = this.readBytes.GetBuffer();

            var valueStreamLength = BitConverter.ToInt32(buffer, 0);

                if ((valueStreamLength + 4) <= bufferLength)
                {
                List<object> parameterValues = new List<object>();
                var position = 4;
                var endPosition = valueStreamLength + 4;

                // This requires TProcedureId to be a key in typeIdMapping; otherwise the
                // dictionary lookup throws.
                var procedureId = (TProcedureId)this.readValue(buffer, ref position, this.typeIdMapping[typeof(TProcedureId)]);

                        while (position < endPosition)
                        {
                            parameterValues.Add(this.readValue(buffer, ref position, 0));
                        }

                // Bytes after this frame belong to the next frame and are moved to the front of
                // readBytes through readBuffer.
                var remained = bufferLength - valueStreamLength - 4;

                        if (remained > 0)
                        {
                        Array.Copy(buffer, position, this.readBuffer, 0, remained);
                        this.readBytes.Position = 0;
                        this.readBytes.SetLength(0);
                        this.readBytes.Write(this.readBuffer, 0, remained);
                        }
                        else
                        {
                        this.readBytes.Position = 0;
                        this.readBytes.SetLength(0);
                        }
                    return new ProcedureCallData<TProcedureId>
                    {
                    ProcedureId = procedureId,
                    Params = parameterValues.ToArray()
                    };
                }
                // Capacity is raised to the full frame size so that later writes of the partial
                // frame do not keep reallocating.
                this.readBytes.Capacity = valueStreamLength + 4;
            }

                try
                {
                var stopWatch = new Stopwatch();

                    stopWatch.Start();
                    result = this.inputStream.ReadAsync(this.readBuffer, 0, this.readBuffer.Length, CancellationToken.None).Result; //--> Avoids stack overflows for WCF (in contrast to synchronous read or waitHandle).
                        // A zero-byte read that returns within 10 ms counts as an empty poll; more
                        // than 1000 in a row stop receiving altogether.
                        if ((result == 0) && (stopWatch.Elapsed.TotalMilliseconds <= 10))
                        {
                        this.readCountWithoutResult++;
                            if (this.readCountWithoutResult > 1000)
                            {
                            this.stopReceiving.Set();
                            return null;
                            }
                        }
                        else
                        {
                        this.readCountWithoutResult = 0;
                        }
                }
                catch
                {
                this.stopReceiving.Set();
                return null;
                }

            // Any zero-byte read returns null, and receiveMessages calls again while the stream is
            // still readable.
            if (result == 0)
            {
            return null;
            }

            // Each read appends at most 64 KiB, the size of readBuffer.
            this.readBytes.Write(this.readBuffer, 0, result);
            bufferLength += result;
        }
    }


    private void writeValue(MemoryStream stream, object value, bool insertTypeId)
    {

        // Null is written as a lone type byte 0, even where no type byte would otherwise be
        // written.
        if (value == null)
        {
            stream.WriteByte(0);
            return;
        }

    var bytesValue = value as byte[];

        // A byte array always gets type byte 8 and a 4-byte length, whether or not insertTypeId is
        // set.
        if (bytesValue != null)
        {
            stream.WriteByte(8);
            stream.Write(BitConverter.GetBytes(bytesValue.Length), 0, 4);
            stream.Write(bytesValue, 0, bytesValue.Length);
        return;
        }

    byte typeId;
    Func<object, byte[]> serializer;

        if (this.typeIdMapping.TryGetValue(value.GetType(), out typeId) && this.typeSerializer.TryGetValue(typeId, out serializer))
        {
            if (insertTypeId)
            {
                stream.WriteByte(typeId);
            }
        var validData = serializer(value);

            // Strings are the only mapped type with variable size. For example, "ab" as a
            // parameter becomes type byte 5, a length of 2 in 4 bytes, then 2 data bytes.
            if (value is string)
            {
            //--> Insert blobs length for strings.

                stream.Write(BitConverter.GetBytes(validData.Length), 0, 4);
            }

            stream.Write(validData, 0, validData.Length);
        return;
        }
    // Any other type becomes UTF-8 JSON with embedded type names, written as type byte 9 followed
    // by a 4-byte length.
    var validJSonData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, this.serializerSettings));

        stream.WriteByte(9);
        stream.Write(BitConverter.GetBytes(validJSonData.Length), 0, 4);
        stream.Write(validJSonData, 0, validJSonData.Length);
    }


    private object readValue(byte[] buffer, ref int position, byte knownTypeId)
    {
    var typeId = knownTypeId;

        // A knownTypeId of 0 means the type byte is read from the buffer.
        if (typeId == 0)
        {
            typeId = buffer[position];
            position++;
        }

        if (typeId == 0)
        {
        return null;
        }

        if (typeId == 8)
        {
        var arrayLength = BitConverter.ToInt32(buffer, position);

            position += 4;

        var valueBuffer = new byte[arrayLength];

            Array.Copy(buffer, position, valueBuffer, 0, arrayLength);

            position += arrayLength;

        return valueBuffer;
        }

    Func<byte[], int, int, object> deserializer;

        if (this.typeDeserializer.TryGetValue(typeId, out deserializer))
        {
        int currentLength;

            // Type 5 is the only one carrying a length prefix; the others use the fixed sizes in
            // typeIdSize.
            if (typeId == 5)
            {
                currentLength = BitConverter.ToInt32(buffer, position);
                position += 4;
            }
            else
            {
                currentLength = this.typeIdSize[typeId];
            }

        var value = deserializer(buffer, position, currentLength);

            position += currentLength;

        return value;
        }

    // Type 9, and any other id without a deserializer, is read as a length-prefixed JSON text.
    var valueLength = BitConverter.ToInt32(buffer, position);
    
        position += 4;

    var typedValue = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(buffer, position, valueLength));

        position += valueLength;
    return typedValue;
    }


//##################################################################################################################

    private readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
    {
    Formatting = Formatting.None,
    TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
    TypeNameHandling = TypeNameHandling.All
    };
    /// <summary>
    /// The ids 1 to 7 here, together with 0 for null, 8 for byte arrays and 9 for JSON, form the
    /// wire type tags.
    /// </summary>
    private readonly Dictionary<Type, byte> typeIdMapping = new Dictionary<Type, byte>()
    {
    { typeof(int), 1 }, { typeof(long), 2 }, { typeof(bool), 3 }, { typeof(double), 4 }, { typeof(string), 5 }, { typeof(DateTime), 6 }, { typeof(TimeSpan), 7 }
    };
    private readonly Dictionary<byte, Func<object, byte[]>> typeSerializer = new Dictionary<byte, Func<object, byte[]>>()
    {
    { 1, value => BitConverter.GetBytes((int)value) },
    { 2, value => BitConverter.GetBytes((long)value) },
    { 3, value => BitConverter.GetBytes((bool)value) },
    { 4, value => BitConverter.GetBytes((double)value) },
    { 5, value => Encoding.UTF8.GetBytes((string)value) },
    { 6, value => BitConverter.GetBytes(((DateTime)value).Ticks) },
    { 7, value => BitConverter.GetBytes(((TimeSpan)value).Ticks) }
    };
    /// <summary>
    /// String (5) has no entry because its length is read from the stream.
    /// </summary>
    private readonly Dictionary<byte, int> typeIdSize = new Dictionary<byte, int>()
    {
    { 1, 4 }, { 2, 8 }, { 3, 1 }, { 4, 8 }, { 6, 8 }, { 7, 8 }
    };
    private readonly Dictionary<byte, Func<byte[], int, int, object>> typeDeserializer = new Dictionary<byte, Func<byte[], int, int, object>>()
    {
    { 1, (value, index, count) => BitConverter.ToInt32(value, index) },
    { 2, (value, index, count) => BitConverter.ToInt64(value, index) },
    { 3, (value, index, count) => BitConverter.ToBoolean(value, index) },
    { 4, (value, index, count) => BitConverter.ToDouble(value, index) },
    { 5, (value, index, count) => Encoding.UTF8.GetString(value, index, count) },
    { 6, (value, index, count) => new DateTime(BitConverter.ToInt64(value, index)) },
    { 7, (value, index, count) => new TimeSpan(BitConverter.ToInt64(value, index)) }
    };

    private readonly Action<string> logDiagnostic;
    /// <summary>
    /// This buffer holds a single stream read, and its size limits each read to 64 KiB.
    /// </summary>
    private readonly byte[] readBuffer = new byte[1 << 16];
    /// <summary>
    /// This stream accumulates received bytes until a whole frame is present.
    /// </summary>
    private readonly MemoryStream readBytes = new MemoryStream();
    private readonly ConcurrentQueue<ProcedureCallData<TProcedureId>> receivedRpcs = new ConcurrentQueue<ProcedureCallData<TProcedureId>>();
    private readonly AutoResetEvent rpcReceived = new AutoResetEvent(false);
    private readonly Stream inputStream;
    private readonly Stream outputStream;
    private readonly ManualResetEvent stopReceiving = new ManualResetEvent(false);
    /// <summary>
    /// This counts consecutive fast empty reads and is reset by any read that returns data or takes
    /// longer than 10 ms.
    /// </summary>
    private int readCountWithoutResult = 0;
//##################################################################################################################

}


}
