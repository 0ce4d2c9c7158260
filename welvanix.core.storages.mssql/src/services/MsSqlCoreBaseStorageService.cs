/*
 * Base for the MS SQL storage services, holding the injected services they share. At Load it
 * registers the subclass under every name in ServiceNames as an RPC feature. At Startup it builds
 * a table pairing short tokens with serialized type names. Subclasses use the Json helpers to
 * shorten type-annotated JSON before storing it: type names become tokens, then the text is
 * gzipped and base64-encoded when that is shorter. The same helpers reverse both steps when
 * reading. Smaller helpers turn DBNull into defaults and database DateTime values into UTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;

// ReSharper disable once CheckNamespace
namespace welvanix.core.storages.mssql.services {

	public abstract class MsSqlCoreBaseStorageService : Service {

		/// <summary>
		/// Keys are short tokens and values are the long text they stand for. The table is filled
		/// only in Startup, so conversions made before Startup leave type names as they are but
		/// still compress.
		/// </summary>
		private readonly Dictionary<string, string> persistenceTypeReplacements = new Dictionary<string, string>();


		[InjectedService(RunLevel.Startup)]
		protected ICurrentTime currentTime = null;

		[InjectedService(RunLevel.Startup)]
		protected IHashing hashing = null;

		[InjectedService(RunLevel.Startup)]
		protected ICertificates certificates = null;

		[InjectedService(RunLevel.Startup)]
		protected ICipher cipher = null;

		[InjectedService(RunLevel.Startup)]
		protected IDataBaseCommandExecution dataBaseCommandExecution = null;

		[InjectedService(RunLevel.Startup)]
		protected IObjectSerializer objectSerializer = null;

		[InjectedService(RunLevel.Startup)]
		protected IThreadPool threadPool = null;

		[InjectedService(RunLevel.Load)]
		private IRpcFeatureRegistration rpcFeatureRegistration = null;

		[InjectedService(RunLevel.Startup)]
		private ISerializedTypeRegistry serializedTypeRegistry = null;


		protected abstract string[] ServiceNames { get; }


		protected override void Load() {
			base.Load();

			foreach (string serviceName in ServiceNames) {
				// The factory returns this same instance for every registered name.
				rpcFeatureRegistration.RegisterRpcFeature(serviceName, () => this);
			}
		}

		protected override void Startup() {
			base.Startup();

			foreach (KeyValuePair<int, Type> serializedType in serializedTypeRegistry.GetSerializedTypes()) {
				// For a type with id 7 named X.Y in assembly Asm, this gives "X.Y, Asm". The
				// entries become "$a7" for the type-plus-"$values" array form, "$o7" for the plain
				// "$type" form, and [#7#] for the bare name.
				string typeName = serializedType.Value.FullName + ", " + serializedType.Value.Assembly.GetName().Name;
				persistenceTypeReplacements.Add(string.Format("\"$a{0}\"", serializedType.Key), "\"$type\":\"" + typeName + "\",\"$values\"");
				persistenceTypeReplacements.Add(string.Format("\"$o{0}\"", serializedType.Key), "\"$type\":\"" + typeName + "\"");
				persistenceTypeReplacements.Add(string.Format("[#{0}#]", serializedType.Key), typeName);
			}
		}

		/// <summary>
		/// DBNull becomes default(T), such as null for string or 0 for int; any other value is cast
		/// directly and throws when its runtime type does not fit.
		/// </summary>
		protected T CastValue<T>(object value) {
			if (value is DBNull) {
				return default(T);
			}

			return (T)value;
		}

		protected DateTime GetUtcTime(object value) {
			if (value is DateTime time) {
				switch (time.Kind) {
					// Unspecified values are read as already UTC. They are rebuilt from their
					// parts, so any time finer than a millisecond is dropped.
					case DateTimeKind.Unspecified:
						return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond, DateTimeKind.Utc);
					case DateTimeKind.Utc:
						return time;
					case DateTimeKind.Local:
						return time.ToUniversalTime();
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			// Any non-DateTime value, including DBNull, becomes DateTime.MinValue.
			return DateTime.MinValue;
		}

		protected string ReplaceSerializedTypeNamesWithIds(string data) {
			if (data == null) {
				return null;
			}

			// Replaces each long type text with its token.
			foreach (KeyValuePair<string, string> typeReplacement in persistenceTypeReplacements) {
				data = data.Replace(typeReplacement.Value, typeReplacement.Key);
			}

			using (var stream = new MemoryStream()) {
				using (var zipStream = new GZipStream(stream, CompressionMode.Compress)) {
					byte[] buffer = Encoding.UTF8.GetBytes(data);
					zipStream.Write(buffer, 0, buffer.Length);
					// Closing the gzip stream writes out its remaining data before stream.ToArray
					// reads the buffer, and ToArray still works on a closed MemoryStream.
					zipStream.Close();
				}
				string base64String = Convert.ToBase64String(stream.ToArray());
				// Keeps the "#"-prefixed compressed form only when it is strictly shorter. For
				// example, 1000 characters compressing to 400 base64 characters are stored as 401;
				// otherwise the tokenized text is stored plain.
				return base64String.Length + 1 < data.Length ? "#" + base64String : data;
			}
		}

		protected string SerializeToJson<TData>(TData data, bool includeTypeInformation = true) {
			string value = objectSerializer.Serialize(data, includeTypeInformation);
			// Without type information there are no tokens and no compression, so the serializer
			// output is returned unchanged.
			return !includeTypeInformation ? value : ReplaceSerializedTypeNamesWithIds(value);
		}

		protected string ReplaceSerializedIdsWithTypeNames(string data) {
			if (data == null) {
				return null;
			}

			// A leading "#" followed by at least one more character marks the base64 gzip form
			// written by ReplaceSerializedTypeNamesWithIds.
			if (data.Length > 1 && data[0] == '#') {
				using (var ms = new MemoryStream(Convert.FromBase64String(data.Substring(1)))) {
					using (var outBuffer = new MemoryStream()) {
						using (var gzip = new GZipStream(ms, CompressionMode.Decompress)) {
							gzip.CopyTo(outBuffer);
							gzip.Close();
						}
						data = Encoding.UTF8.GetString(outBuffer.ToArray());
					}
				}
			}

			foreach (KeyValuePair<string, string> typeReplacement in persistenceTypeReplacements) {
				// Expands each token back to the long type text, reversing the replacement done
				// when writing.
				data = data.Replace(typeReplacement.Key, typeReplacement.Value);
			}

			return data;
		}

		protected TData DeserializeFromJson<TData>(string data, bool includeTypeInformation = true) {
			// Mirrors SerializeToJson: text is decompressed and expanded only when type
			// information is expected.
			return objectSerializer.Deserialize<TData>(includeTypeInformation ? ReplaceSerializedIdsWithTypeNames(data) : data, includeTypeInformation);
		}
	}
}
