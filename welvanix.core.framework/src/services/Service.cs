/*
 * Base class for services that a ServiceManager drives through run levels. ConstructInstance
 * supplies the manager and the configuration handler. Each EnterRunLevel call then stores the
 * services available at that level, sets the interface-typed fields marked InjectedService for
 * exactly that level, injects configured values at Configure, and calls the matching virtual hook.
 * GetRequiredFeatures reports which feature interfaces the fields need up to a given level. The
 * logging helpers resolve the ILogger lazily through the manager and drop messages when none is
 * found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.logging;
using Newtonsoft.Json;

namespace welvanix.core.framework.services
{
	/// <summary>
	/// Derives from MarshalByRefObject so that a transparent proxy, such as the tracing proxy, can
	/// stand in for an instance.
	/// </summary>
	public abstract class Service : MarshalByRefObject, IService
	{
		private static int nextServiceInstanceId;

		/// <summary>
		/// Each instance takes the next number from the static counter when it is constructed.
		/// </summary>
		private readonly int serviceInstanceId = nextServiceInstanceId++;
		private IConfigurationHandler valueHandler;
		/// <summary>
		/// Services passed to the latest EnterRunLevel; null until the first call, so
		/// GetDependentService throws before then.
		/// </summary>
		private IEnumerable<IFeature> dependentServices;
		private ILogger logger;

		protected ServiceManager ServiceManager
		{
			get;
			private set;
		}

		protected Service()
		{
		}

		/// <summary>
		/// Rejects a null manager; a null valueHandler is accepted, but injectValues would then
		/// fail at Configure.
		/// </summary>
		public void ConstructInstance(ServiceManager serviceManager, IConfigurationHandler valueHandler)
		{
			ServiceManager = serviceManager ?? throw new ArgumentNullException(nameof(serviceManager));
			this.valueHandler = valueHandler;
		}

		public virtual IEnumerable<Type> GetImplementedFeatures()
		{
			// Type.GetInterfaces on an interface lists all its base interfaces, so this picks
			// every implemented interface extending IFeature directly or indirectly, but not
			// IFeature itself.
			return GetType().GetInterfaces().Where(interfaceType => interfaceType.GetInterfaces().Contains(typeof(IFeature)));
		}

		public IEnumerable<Type> GetRequiredFeatures(RunLevel currentRunLevel)
		{
			var requiredFeatures = new List<Type>();
			var serviceFields = new List<FieldInfo>();

			// Walks each base type because GetFields does not return private fields declared in
			// base classes; protected ones come back at every level, so an interface can be listed
			// more than once.
			for (var baseType = GetType(); baseType != null; baseType = baseType.BaseType)
			{
				serviceFields.AddRange(baseType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic));
			}

			foreach (var serviceField in serviceFields)
			{
				var injectedServiceAttribute = serviceField.GetCustomAttributes(false).OfType<InjectedServiceAttribute>().FirstOrDefault();

				// The <= comparison makes the list cumulative: fields for earlier levels are
				// required too, while injectServices sets each field only at its own level.
				if (injectedServiceAttribute != null && injectedServiceAttribute.RunLevel <= currentRunLevel)
				{
					var serviceType = serviceField.FieldType;

					if (serviceType.IsInterface)
					{
						requiredFeatures.Add(serviceType);
					}
				}
			}

			return requiredFeatures;
		}

		public void EnterRunLevel(RunLevel runLevel, IEnumerable<IFeature> runLevelServices)
		{
			// The stored services are replaced on each call, so injection and GetDependentService
			// see only the current level's set.
			dependentServices = runLevelServices ?? throw new ArgumentNullException(nameof(runLevelServices));
			// Injection runs before the hook so the hook can already use the fields for this
			// level.
			injectServices(runLevel);

			switch (runLevel)
			{
				case RunLevel.Configure:
					// Configured values are injected only at this level, before Configure runs.
					injectValues();
					Configure();
					break;
				case RunLevel.Load:
					Load();
					break;
				case RunLevel.Instantiate:
					Instantiate();
					break;
				case RunLevel.Register:
					Register();
					break;
				case RunLevel.Initialize:
					Initialize();
					break;
				case RunLevel.Startup:
					Startup();
					break;
				case RunLevel.Activate:
					Activate();
					break;
				case RunLevel.Run:
					Run();
					break;
				case RunLevel.Deactivate:
					Deactivate();
					break;
				case RunLevel.Shutdown:
					Shutdown();
					break;
				case RunLevel.Exit:
					Exit();
					break;
			}

		}

		protected T GetDependentService<T>()
		{
			// Matches on the runtime type's interfaces or, for a Service, its reported features;
			// returns the first match and throws InvalidOperationException when none matches.
			return (T)dependentServices.First(service => service.GetType().GetInterfaces().Contains(typeof(T)) || (service is Service serviceObject && (serviceObject.GetImplementedFeatures() ?? Array.Empty<Type>()).Contains(typeof(T))));
		}

		protected virtual void Configure()
		{
			// do nothing
		}

		protected virtual void Load()
		{
			// do nothing
		}

		protected virtual void Instantiate()
		{
			// do nothing
		}

		protected virtual void Register()
		{
			// Every feature interface other than IFeature and IService that carries
			// RemoteFeatureAttribute has the attribute populate the feature with the manager and
			// this instance.
			foreach (var featureInterface in GetType().GetInterfaces().Where(type => typeof(IFeature).IsAssignableFrom(type) && type != typeof(IFeature) && type != typeof(IService)))
			{
				(featureInterface.GetCustomAttribute<RemoteFeatureAttribute>(true) as RemoteFeatureAttribute)?.PopulateFeature(ServiceManager, this);
			}
		}

		protected virtual void Initialize()
		{
			// do nothing
		}

		protected virtual void Startup()
		{
			// do nothing
		}

		protected virtual void Activate()
		{
			// do nothing
		}

		protected virtual void Run()
		{
			// do nothing
		}

		protected virtual void Deactivate()
		{
			// do nothing
		}

		protected virtual void Shutdown()
		{
			// do nothing
		}

		protected virtual void Exit()
		{
			// do nothing
		}

		/// <summary>
		/// string.Format throws FormatException when a placeholder has no matching parameter.
		/// </summary>
		protected void LogError(string message, params object[] parameters) => LogError(string.Format(message, parameters));

		protected void LogError(string message)
		{
			// Resolved on first use and kept; with no manager or no logger the message is dropped.
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.Error(GetType().Name, message);
		}

		protected void LogWarning(string message, params object[] parameters) => LogWarning(string.Format(message, parameters));

		protected void LogWarning(string message)
		{
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.Warning(GetType().Name, message);
		}

		protected void LogInfo(string message, params object[] parameters) => LogInfo(string.Format(message, parameters));

		protected void LogInfo(string message)
		{
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.Info(GetType().Name, message);
		}

		protected void LogDebug(string message, params object[] parameters) => LogDebug(string.Format(message, parameters));

		protected void LogDebug(string message)
		{
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.Debug(GetType().Name, message);
		}

		protected void LogTrace(string message, params object[] parameters) => LogTrace(string.Format(message, parameters));

		protected void LogTrace(string message)
		{
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.Trace(GetType().Name, message);
		}

		protected void LogEntry(LogEntryData logEntry)
		{
			logger = logger ?? ServiceManager?.GetFeature<ILogger>(true);
			logger?.WriteEntry(logEntry);
		}

		protected void LogDiagnostic(string message)
		{
			// Frame 1 is the method that called LogDiagnostic, so the source is named after its
			// declaring type, falling back to this service's type name; throws if
			// ConstructInstance has not set the manager.
			ServiceManager.LogDiagnostic(new StackTrace().GetFrame(1)?.GetMethod()?.DeclaringType?.Name ?? GetType().Name, message);
		}

		private void injectServices(RunLevel runLevel)
		{
			for (var baseType = GetType(); baseType != null; baseType = baseType.BaseType)
			{
				foreach (var serviceField in baseType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
				{
					var injectedServiceAttribute = serviceField.GetCustomAttributes(false).OfType<InjectedServiceAttribute>().FirstOrDefault();

					if (injectedServiceAttribute != null && injectedServiceAttribute.RunLevel == runLevel)
					{
						var serviceType = serviceField.FieldType;

						if (serviceType.IsInterface)
						{
							// The first dependent service of a matching type wins; with none, the
							// field keeps its current value.
							var injectedService = dependentServices.FirstOrDefault(service => serviceType.IsInstanceOfType(service));

							if (injectedService != null)
							{
								serviceField.SetValue(this, injectedService);
							}
						}
					}
				}
			}
		}

		private void injectValues()
		{
			for (var baseType = GetType(); baseType != null; baseType = baseType.BaseType)
			{
				foreach (var valueField in baseType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
				{
					var injectedValueAttribute = valueField.GetCustomAttributes(false).OfType<InjectedValueAttribute>().FirstOrDefault();

					if (injectedValueAttribute != null)
					{
						// The value goes through a JSON round trip, which copies it and converts
						// it to the field's own type.
						var value = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(valueHandler.GetValue<object>(injectedValueAttribute.Path, injectedValueAttribute.DefaultValue)), valueField.FieldType);
						valueField.SetValue(this, value);
					}
				}
			}

			// Properties are handled after all fields, both public and non-public; inherited
			// properties that are not private are met again at each base level and set each time.
			for (var baseType = GetType(); baseType != null; baseType = baseType.BaseType)
			{
				foreach (var valueProperty in baseType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					var injectedValueAttribute = valueProperty.GetCustomAttributes(false).OfType<InjectedValueAttribute>().FirstOrDefault();

					if (injectedValueAttribute != null)
					{
						// Same round trip as for fields, passing the attribute's path and default
						// to the handler and converting to the property's type.
						var value = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(valueHandler.GetValue<object>(injectedValueAttribute.Path, injectedValueAttribute.DefaultValue)), valueProperty.PropertyType);
						valueProperty.SetValue(this, value);
					}
				}
			}
		}
	}
}
