using System;
using System.Runtime.InteropServices;

// Does a C caller's part: loads an assembly, creates an object, calls a method and a property,
// and reads the message of an exception that a call threw.
unsafe class Example
{
	static sbyte* S(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

	static void Main()
	{
		long mscorlib;
		void* builder, result, exception;
		uint* codes = stackalloc uint[] { 13 };
		sbyte* text = S("Hello, ");
		void** values = stackalloc void*[] { &text };
		Module1.CDotNetLoadAssembly(S("mscorlib"), &mscorlib);
		Module1.CDotNetCreateInstance(mscorlib, S("System.Text.StringBuilder"), &builder, 1, codes, values, &exception);
		text = S("world");
		Module1.CDotNetInvokeMember(mscorlib, null, builder, 0, S("Append"), 1, codes, values, 0, null, &exception);
		Module1.CDotNetInvokeMember(mscorlib, null, builder, 0, S("ToString"), 0, null, null, 13, &text, &exception);
		int length;
		Module1.CDotNetInvokeMember(mscorlib, null, builder, 1, S("Length"), 0, null, null, 6, &length, &exception);
		Console.WriteLine($"{Marshal.PtrToStringAnsi((IntPtr)text)} ({length} characters)");
		text = S("not a number");
		int status = Module1.CDotNetInvokeStaticMember(mscorlib, S("System.Int32"), 0, S("Parse"), 1, codes, values, 6, &length, &exception);
		sbyte* message;
		Module1.CDotNetGetExceptionInfo(exception, null, &message, null, null, null, null);
		Console.WriteLine($"Int32.Parse: status {status}, {Marshal.PtrToStringAnsi((IntPtr)message)}");
	}
}
