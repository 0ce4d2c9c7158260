/*
 * Runs a whole parsed report script over a document text and also serves as the execution
 * environment that the nested statements call back into. Execute builds a fresh expression
 * environment, adds the globals given to SetGlobals, lets the base block run its nested statements
 * and then appends the document text left after them. Compiled expressions are cached by their
 * source text. Configuration values are read from the global handler and then from the report
 * handler. Procedure results are kept on a stack per thread, so the Add, Set, Get and Remove calls
 * must be made in that order on the same thread. Loops and conditions record a failing token
 * through SetErrorTokenIndex, and the top-level Execute uses it to build the logged error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.report.services.reportGenerator.scriptEngine;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.expressions.engine;
using welvanix.core.framework.report.extensions;

namespace welvanix.core.framework.report.services.reportGenerator.scriptEngine
{
	internal sealed class DocumentStatement : StatementBlock, IDocumentScript, IScriptExecutionEnvironment
	{
		/// <summary>
		/// Keyed by the expression's source text, so equal texts share one compiled Expression.
		/// Under contention GetOrAdd may run the compiler more than once for a text, but only one
		/// result is stored.
		/// </summary>
		private readonly ConcurrentDictionary<string, Expression> expressionCache = new ConcurrentDictionary<string, Expression>();
		private readonly Func<string, string> cleanupResultPart;
		private readonly string document;
		private readonly IConfigurationHandler globalConfigurationHandler;
		private readonly ILogger logger;
		private readonly IConfigurationHandler reportConfigurationHandler;
		private readonly Dictionary<string, ScriptProcedureData> scriptProcedures;
		private readonly ServiceManager serviceManager;
		private readonly Token[] tokens;
		private readonly SetBackgroundColor setBackground;
		private readonly Func<string, int, string> setColor;
		private readonly Action<LanguageStringData> setStatus;
		private Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;
		/// <summary>
		/// Keyed by managed thread id, so parallel loop iterations running procedures each use
		/// their own stack. Nested procedure calls on one thread push and pop on the same stack.
		/// </summary>
		private readonly ConcurrentDictionary<int, Stack<object>> threadResults = new ConcurrentDictionary<int, Stack<object>>();
		private Dictionary<string, object> variables;

		public DocumentStatement(ServiceManager serviceManager, Token[] tokens, string document, IConfigurationHandler globalConfigurationHandler, IConfigurationHandler reportConfigurationHandler, ILogger logger, Action<LanguageStringData> setStatus,
			Dictionary<string, ScriptProcedureData> scriptProcedures, Func<string, int, string> setColor, SetBackgroundColor setBackground, Func<string, string> cleanupResultPart) : base(-1, 0, 0)
		{
			this.serviceManager = serviceManager;
			this.tokens = tokens;
			this.document = document;
			this.globalConfigurationHandler = globalConfigurationHandler;
			this.reportConfigurationHandler = reportConfigurationHandler;
			this.scriptProcedures = scriptProcedures;
			this.cleanupResultPart = cleanupResultPart;
			this.setStatus = setStatus;
			this.logger = logger;

			// These defaults turn color requests into no-ops: text is returned unchanged and
			// background requests are ignored, so callers never need a null check.
			this.setColor = setColor ?? ((text, color) => text);
			this.setBackground = setBackground ?? defaultSetBackgroundColor;
		}

		public bool IsEmptyScript => NestedStatements.Count == 0;

		public StringBuilder Execute(ExpressionEvaluationEnvironment environment, StringBuilder existingResult = null)
		{
			var startPosition = 0;
			// An existing builder is appended to rather than replaced. A new builder starts at
			// twice the document length to limit regrowth, for example 2,000 characters for a
			// 1,000-character document.
			var result = existingResult ?? new StringBuilder(document.Length * 2);
			// Starting at 0 makes the text before the first statement part of the output.
			// ExecuteCommand advances the position by ref past each statement it processes.
			ExecuteCommand(result, document, ref startPosition, this, environment);
			return result;
		}

		/// <summary>
		/// Both dictionaries are stored by reference and only read later by AddGlobals on each
		/// Execute call. Calling this with no arguments clears earlier globals.
		/// </summary>
		public void SetGlobals(Dictionary<string, object> variables = null, Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions = null)
		{
			this.variables = variables;
			this.functions = functions;
		}

		public StringBuilder Execute(StringBuilder existingResult = null)
		{
			try
			{
				// A new environment is built for each run, so variables created during one run are
				// not present in the next.
				var expressionEnvironment = AddGlobals(new ExpressionEvaluationEnvironment(serviceManager));
				return Execute(expressionEnvironment, existingResult);
			}
			catch (Exception ex)
			{
				// The message is built from the token array and the index recorded by the
				// statement that failed. The bare throw rethrows the same exception with its stack
				// trace intact.
				logger?.Error("ScriptExecution", "Error during script execution!" + Environment.NewLine + ScriptTokenExtension.BuildScriptMessage(tokens, ErrorTokenIndex, s => s, ex));
				throw;
			}
		}

		public int ErrorTokenIndex { get; private set; }

		public Expression GetExpression(string expressionText)
		{
			return expressionCache.GetOrAdd(expressionText, exp => new ExpressionCompiler().CompileExpression(exp));
		}

		/// <summary>
		/// The global result, or the default if there is no global handler, becomes the fallback
		/// passed to the report handler, so a report setting takes precedence over a global one.
		/// Either handler may be null.
		/// </summary>
		public T GetConfigurationValue<T>(string valuePath, T defaultValue)
		{
			T result = defaultValue;
			if (globalConfigurationHandler != null) result = globalConfigurationHandler.GetValue(valuePath, result);
			if (reportConfigurationHandler != null) result = reportConfigurationHandler.GetValue(valuePath, result);
			return result;
		}

		public string SetTextColor(string documentText, int textRgbColor)
		{
			return setColor(documentText, textRgbColor);
		}

		public void SetBackgroundColor(StringBuilder result, int resultStartPosition, int backgroundRgbColor, BackgroundScope scope)
		{
			setBackground(result, resultStartPosition, backgroundRgbColor, scope);
		}

		public ScriptProcedureData GetScriptProcedure(string name)
		{
			// An unknown name makes the Dictionary indexer throw KeyNotFoundException.
			return scriptProcedures[name];
		}

		/// <summary>
		/// Variables are set before functions are registered. The same environment instance is
		/// returned, which allows the call to be nested inside Execute.
		/// </summary>
		public ExpressionEvaluationEnvironment AddGlobals(ExpressionEvaluationEnvironment environment)
		{
			if (variables != null)
				foreach (var element in variables)
					environment.SetVariableValue(new ExpressionVariableData(element.Key, element.Value));

			if (functions != null)
				foreach (var element in functions)
					environment.RegisterFunction(element.Key, element.Value);

			return environment;
		}

		public void AddProcedureResult()
		{
			// Pushes a null placeholder that SetProcedureResult later replaces. Each push must be
			// balanced by RemoveProcedureResult on the same thread, or the stack keeps growing.
			threadResults.GetOrAdd(Thread.CurrentThread.ManagedThreadId, (currentThreadId)=> new Stack<object>()).Push(null);
		}

		public void SetProcedureResult(object result)
		{
			// Fails when AddProcedureResult has not been called on this thread, or when its
			// entries have all been removed.
			if (!threadResults.TryGetValue(Thread.CurrentThread.ManagedThreadId, out var resultStack) || resultStack.Count == 0) throw new Exception("No procedure result has been registered for the current thread");

			//replace the result just stacked
			resultStack.Pop();
			resultStack.Push(result);
		}

		public object GetProcedureResult()
		{
			if (!threadResults.TryGetValue(Thread.CurrentThread.ManagedThreadId, out var resultStack) || resultStack.Count == 0) throw new Exception("No procedure result has been registered for the current thread");
			// Peek leaves the result on the stack; only RemoveProcedureResult discards it.
			return resultStack.Peek();
		}

		public void RemoveProcedureResult()
		{
			var currentThreadId = Thread.CurrentThread.ManagedThreadId;
			if (!threadResults.TryGetValue(currentThreadId, out var resultStack) || resultStack.Count == 0) throw new Exception("No procedure result has been registered for the current thread");

			resultStack.Pop();
			// Dropping the emptied stack keeps the dictionary from holding an entry for every
			// thread that ever ran a procedure.
			if (resultStack.Count == 0) threadResults.TryRemove(currentThreadId, out _);
		}

		public string CleanupNextResultPart(string resultPart)
		{
			// Unlike the color callbacks, the constructor substitutes no default for this
			// delegate.
			return cleanupResultPart(resultPart);
		}

		public void LogMessage(LogLevel logLevel, string source, string message)
		{
			// With a null logger nothing is logged at any level.
			switch (logLevel)
			{
				case LogLevel.Error:
					logger?.Error(source, message);
					break;
				case LogLevel.Warning:
					logger?.Warning(source, message);
					break;
				case LogLevel.Info:
					logger?.Info(source, message);
					break;
				case LogLevel.Debug:
					logger?.Debug(source, message);
					break;
				case LogLevel.Trace:
					logger?.Trace(source, message);
					break;
			}
		}

		public void SetStatus(LanguageStringData status)
		{
			setStatus?.Invoke(status);
		}

		public void SetErrorTokenIndex(int tokenIndex)
		{
			ErrorTokenIndex = tokenIndex;
		}

		private void defaultSetBackgroundColor(StringBuilder result, int resultStartPosition, int backgroundColor, BackgroundScope scope){}

		internal override void ExecuteCommand(StringBuilder result, string document, ref int documentPosition, IScriptExecutionEnvironment scriptEnvironment, ExpressionEvaluationEnvironment expressionEnvironment)
		{
			base.ExecuteCommand(result, document, ref documentPosition, scriptEnvironment, expressionEnvironment);
			// After the last statement, the rest of the document is copied: the end index is
			// inclusive. For example, with a 100-character document and a position of 80,
			// characters 80 through 99 are appended.
			AppendToResult(result, document, documentPosition, document.Length - 1, scriptEnvironment);
		}
	}
}
