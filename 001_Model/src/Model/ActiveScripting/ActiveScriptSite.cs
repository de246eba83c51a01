/*
 * Receives callbacks from the scripting engine on behalf of ActiveScript. It supplies the objects
 * registered by name when the engine asks for them, and turns script errors into a ScriptException
 * that ActiveScript rethrows after a failed call. The other callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Model.ActiveScripting
{
	internal class ActiveScriptSite : IActiveScriptSite
	{
		public readonly Dictionary<string, object> Items = new Dictionary<string, object>();

		public ScriptException ScriptException { get; set; }

		public uint GetLCID()
		{
			return 0;
		}

		public void GetItemInfo(string name, ScriptInfoFlags mask, ref IntPtr item, ref IntPtr typeInfo)
		{
			// An unknown name throws NotImplementedException, which COM interop returns to the
			// engine as a failure HRESULT.
			if (!Items.ContainsKey(name))
				throw new NotImplementedException();

			// The COM pointer is handed out only when the engine asks for IUnknown; typeInfo is
			// left unchanged.
			if ((mask & ScriptInfoFlags.IUnknown) != 0)
				item = Marshal.GetIUnknownForObject(Items[name]);
		}

		public string GetDocVersionString()
		{
			return "";
		}

		public void OnScriptTerminate(IntPtr pVarResult, ref System.Runtime.InteropServices.ComTypes.EXCEPINFO excepInfo)
		{
		}

		public void OnStateChange(ScriptState state)
		{
		}

		public void OnScriptError(IActiveScriptError error)
		{
			uint line;
			int position;

			error.GetSourcePosition(out uint _, out line, out position);

			string description;
			string source;

			System.Runtime.InteropServices.ComTypes.EXCEPINFO excepinfo = error.GetExceptionInfo();
			description = excepinfo.bstrDescription;
			source = excepinfo.bstrSource;

			ScriptException = new ScriptException(line + 1, position + 1, description, source);
		}

		public void OnEnterScript()
		{
		}

		public void OnLeaveScript()
		{
		}
	}
}
