using System;
using System.Runtime.InteropServices;
using EXCEPINFO = System.Runtime.InteropServices.ComTypes.EXCEPINFO;

namespace Model.ActiveScripting
{
	public enum ScriptState : uint
	{
		Uninitialized = 0,
		Started = 1,
		Connected = 2,
		Disconnected = 3,
		Closed = 4,
		Initialized = 5
	}

	[Flags]
	public enum ScriptInfoFlags : uint
	{
		None = 0,
		IUnknown = 1,
		ITypeInfo = 2
	}

	[Flags]
	public enum ScriptItemFlags : uint
	{
		None = 0,
		IsVisible = 2,
		IsSource = 4,
		GlobalMembers = 8,
		IsPersistent = 64
	}

	[Flags]
	public enum ScriptTextFlags : uint
	{
		None = 0,
		DelayExecution = 1,
		IsVisible = 2,
		IsExpression = 32,
		IsPersistent = 64
	}

	[ComImport, Guid("BB1A2AE1-A4F9-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IActiveScript
	{
		void SetScriptSite(IActiveScriptSite site);
		void GetScriptSite(ref Guid riid, out IntPtr site);
		void SetScriptState(ScriptState state);
		void GetScriptState(out ScriptState state);
		void Close();
		void AddNamedItem(string name, ScriptItemFlags flags);
		void AddTypeLib(ref Guid typeLib, uint major, uint minor, uint flags);
		void GetScriptDispatch(string itemName, [MarshalAs(UnmanagedType.IDispatch)] out object dispatch);
		void GetCurrentScriptThreadID(out uint threadId);
		void GetScriptThreadID(uint win32ThreadId, out uint threadId);
		void GetScriptThreadState(uint threadId, out uint state);
		void InterruptScriptThread(uint threadId, ref EXCEPINFO excepInfo, uint flags);
		void Clone(out IActiveScript script);
	}

	[ComImport, Guid("BB1A2AE2-A4F9-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IActiveScriptParse32
	{
		void InitNew();
		void AddScriptlet(string defaultName, string code, string itemName, string subItemName, string eventName, string delimiter,
			uint sourceContextCookie, uint startingLineNumber, ScriptTextFlags flags, out string name, out EXCEPINFO excepInfo);
		void ParseScriptText(string code, string itemName, [MarshalAs(UnmanagedType.IUnknown)] object context, string delimiter,
			uint sourceContextCookie, uint startingLineNumber, ScriptTextFlags flags, out object result, out EXCEPINFO excepInfo);
	}

	[ComImport, Guid("C7EF7658-E1EE-480E-97EA-D52CB4D76D17"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IActiveScriptParse64
	{
		void InitNew();
		void AddScriptlet(string defaultName, string code, string itemName, string subItemName, string eventName, string delimiter,
			ulong sourceContextCookie, uint startingLineNumber, ScriptTextFlags flags, out string name, out EXCEPINFO excepInfo);
		void ParseScriptText(string code, string itemName, [MarshalAs(UnmanagedType.IUnknown)] object context, string delimiter,
			ulong sourceContextCookie, uint startingLineNumber, ScriptTextFlags flags, out object result, out EXCEPINFO excepInfo);
	}

	[ComImport, Guid("DB01A1E3-A42B-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IActiveScriptSite
	{
		uint GetLCID();
		void GetItemInfo(string name, ScriptInfoFlags mask, ref IntPtr item, ref IntPtr typeInfo);
		string GetDocVersionString();
		void OnScriptTerminate(IntPtr pVarResult, ref EXCEPINFO excepInfo);
		void OnStateChange(ScriptState state);
		void OnScriptError(IActiveScriptError error);
		void OnEnterScript();
		void OnLeaveScript();
	}

	[ComImport, Guid("EAE1BA61-A4ED-11cf-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IActiveScriptError
	{
		EXCEPINFO GetExceptionInfo();
		void GetSourcePosition(out uint sourceContext, out uint line, out int position);
		void GetSourceLineText(out string line);
	}
}
