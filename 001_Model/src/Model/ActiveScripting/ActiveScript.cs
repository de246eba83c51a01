/*
 * Hosts a COM Active Scripting engine, chosen by ProgID, so script text can be run or evaluated
 * from .NET. The constructor creates the engine, initialises it through the parse interface that
 * matches the process bitness, and attaches an ActiveScriptSite. Objects given to
 * AddNamedGlobalItem are kept in the site so the engine can fetch them by name. When parsing
 * fails, the detailed ScriptException captured by the site is thrown in place of the raw COM
 * exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Model.ActiveScripting
{
	public class ActiveScript:IDisposable
	{
		private readonly IActiveScript _activeScript;
		private readonly ActiveScriptSite _activeScriptSite;

		public ActiveScript(string language)
		{
			// Passing true makes GetTypeFromProgID throw when the ProgID is not registered, so a
			// bad language name fails here.
			Type type = Type.GetTypeFromProgID(language, true);
			_activeScript = (IActiveScript)Activator.CreateInstance(type);

			if (Environment.Is64BitProcess)
				((IActiveScriptParse64)_activeScript).InitNew();
			else
				((IActiveScriptParse32)_activeScript).InitNew();

			_activeScriptSite = new ActiveScriptSite();
			_activeScript.SetScriptSite(_activeScriptSite);
		}

		public void Run(string script)
		{
			// Cleared before each call so an error from an earlier script is not rethrown for this
			// one.
			_activeScriptSite.ScriptException = null;
			try
			{
				object result;
				System.Runtime.InteropServices.ComTypes.EXCEPINFO exceptionInfo;
				if (Environment.Is64BitProcess)
				{
					((IActiveScriptParse64)_activeScript).ParseScriptText
					(
						script,
						null,
						null,
						null,
						0,
						0,
						ScriptTextFlags.None,
						out result,
						out exceptionInfo
					);
				}
				else
				{
					((IActiveScriptParse32)_activeScript).ParseScriptText
					(
						script,
						null,
						null,
						null,
						0,
						0,
						ScriptTextFlags.None,
						out result,
						out exceptionInfo
					);
				}
			}
			catch (System.Exception)
			{
				// OnScriptError in the site fills ScriptException with line and column; without
				// one the original exception is rethrown unchanged.
				if (_activeScriptSite.ScriptException != null)
					throw _activeScriptSite.ScriptException;
				else
					throw;
			}
		}

		/// <summary>
		/// Same as Run, but the IsExpression flag makes the engine return the value of the
		/// expression in result.
		/// </summary>
		public object Evaluate(string script)
		{
			_activeScriptSite.ScriptException = null;
			try
			{
				object result;
				System.Runtime.InteropServices.ComTypes.EXCEPINFO exceptionInfo;

				if (Environment.Is64BitProcess)
				{
					((IActiveScriptParse64)_activeScript).ParseScriptText
					(
						script,
						null,
						null,
						null,
						0,
						0,
						ScriptTextFlags.IsExpression,
						out result,
						out exceptionInfo
					);
				}
				else
				{
					((IActiveScriptParse32)_activeScript).ParseScriptText
					(
						script,
						null,
						null,
						null,
						0,
						0,
						ScriptTextFlags.IsExpression,
						out result,
						out exceptionInfo
					);
				}

				return result;
			}
			catch (System.Exception)
			{
				if (_activeScriptSite.ScriptException != null)
					throw _activeScriptSite.ScriptException;
				else
					throw;
			}
		}

		public void AddNamedGlobalItem(string name, object item)
		{
			// The object is stored before AddNamedItem because the engine calls back into the
			// site's GetItemInfo to fetch it by name.
			_activeScriptSite.Items[name] = item;
			_activeScript.AddNamedItem(name, ScriptItemFlags.GlobalMembers | ScriptItemFlags.IsVisible);
		}

		public void Dispose()
		{
			_activeScript.Close();
		}
	}
}
