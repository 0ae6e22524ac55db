/*
 * Drives Module1's C-facing functions the way a C program would, using unmanaged strings, pointer
 * arrays, type codes and GCHandle handles, and checks both the results and the status codes.
 * Sample, Faulty and Licensed are the targets found in the test assembly, which is loaded as
 * "Program.Tests". Pack lays out arguments in the codes' C layouts, Call chooses between a static
 * call and an instance call, and New creates objects. The static thrown slot receives the
 * exception handle from each Call, so a test reads it right after the failing call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static Module1;

/// <summary>
/// Its field serves the field-read and field-write kinds, and its two Add overloads give the
/// numbered identifier Sample_Add_2 used in the generation test.
/// </summary>
public class Sample
{
	public int Count;
	public Sample(int count) { Count = count; }
	public int Add(int value) => Count += value;
	public int Add(int a, int b) => a + b;
	public string Name { get; set; }
}

/// <summary>
/// ToString throws, so calls that reach it return -6578. Open's Uri parameter makes the generated
/// code refer to the System assembly.
/// </summary>
public class Faulty
{
	public override string ToString() => throw new InvalidOperationException();
	public void Open(Uri uri) { }
}

/// <summary>
/// LicFileLicenseProvider accepts the key it expects for the type: the full type name followed by "
/// is a licensed component."
/// </summary>
[LicenseProvider(typeof(LicFileLicenseProvider))]
public class Licensed
{
	public Licensed() { LicenseManager.Validate(typeof(Licensed), this); }
}

public unsafe class Tests
{
	/// <summary>
	/// Both assemblies are loaded once, when the class is first used, and the tests share the two
	/// handles.
	/// </summary>
	static readonly long Mscorlib = Load("mscorlib"), Self = Load("Program.Tests");
	static void* thrown;

	static void Ok(int status) => Assert.Equal(0, status);
	static sbyte* S(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);
	static string T(sbyte* p) => Marshal.PtrToStringAnsi((IntPtr)p);
	static object O(void* h) => GCHandle.FromIntPtr((IntPtr)h).Target;

	static long Load(string name)
	{
		long assembly;
		Ok(CDotNetLoadAssembly(S(name), &assembly));
		return assembly;
	}

	// A C caller's arguments: int 6, double 11, string 13, handle 14.
	static void** Pack(object[] args, uint* codes)
	{
		// Every argument gets its own 8-byte block, and the pointer array has one slot to spare;
		// the codes buffer must hold one entry per argument.
		var values = (void**)Marshal.AllocHGlobal(8 * args.Length + 8);
		for (int i = 0; i < args.Length; i++)
		{
			long* v = (long*)(values[i] = (void*)Marshal.AllocHGlobal(8));
			switch (args[i])
			{
				case int x: codes[i] = 6; *v = x; break;
				case double x: codes[i] = 11; *(double*)v = x; break;
				case string x: codes[i] = 13; *v = (long)S(x); break;
			}
		}
		return values;
	}

	/// <summary>
	/// A null instance makes a static call, which needs a type name; with an instance, a null type
	/// name means the object's runtime type.
	/// </summary>
	static int Call(long assembly, void* instance, string type, int kind, string name, uint returnType, void* result, params object[] args)
	{
		uint* codes = stackalloc uint[8];
		void** values = Pack(args, codes);
		fixed (void** exception = &thrown)
			return instance == null
				? CDotNetInvokeStaticMember(assembly, S(type), kind, S(name), (ulong)args.Length, codes, values, returnType, result, exception)
				: CDotNetInvokeMember(assembly, S(type), instance, kind, S(name), (ulong)args.Length, codes, values, returnType, result, exception);
	}

	static void* New(long assembly, string type, params object[] args)
	{
		uint* codes = stackalloc uint[8];
		void* instance;
		// No exception slot is passed, so a failed construction shows only through the status that
		// Ok checks.
		Ok(CDotNetCreateInstance(assembly, S(type), &instance, (ulong)args.Length, codes, Pack(args, codes), null));
		return instance;
	}

	[Fact]
	public void LoadsByNameAndByRegisteredPath()
	{
		long assembly;
		Ok(CDotNetRegisterAssemblyPath(S("Renamed"), S(typeof(Tests).Assembly.Location)));
		Ok(CDotNetLoadAssembly(S("Renamed"), &assembly));
		// After the domain unloads, the registration no longer resolves, so loading the same name
		// reports -6579.
		UnloadAppDomain();
		Assert.Equal(-6579, CDotNetLoadAssembly(S("Renamed"), &assembly));
	}

	[Fact]
	public void CreatesObjectsAndCallsMembers()
	{
		void* builder = New(Mscorlib, "System.Text.StringBuilder", "ab"), sample = New(Self, "Sample", 5);
		int length, count;
		double root;
		// "ab" plus "cd" gives length 4. Setting Length to 1 leaves "a", the int 16 converts to
		// double so Sqrt returns 4.0, and Count set to 7 plus Add(3) gives 10.
		Ok(Call(Mscorlib, builder, null, 0, "Append", 0, null, "cd"));
		Ok(Call(Mscorlib, builder, null, 1, "Length", 6, &length));
		Ok(Call(Mscorlib, builder, null, 2, "Length", 0, null, 1));
		Ok(Call(Mscorlib, null, "System.Math", 0, "Sqrt", 11, &root, 16));
		Ok(Call(Self, sample, "Sample", 4, "Count", 0, null, 7));
		Ok(Call(Self, sample, null, 0, "Add", 0, null, 3));
		Ok(Call(Self, sample, null, 3, "Count", 6, &count));
		Assert.Equal((4, "a", 4.0, 10), (length, O(builder).ToString(), root, count));
	}

	[Fact]
	public void WritesByRefParametersBack()
	{
		uint* codes = stackalloc uint[] { 13, 6 };
		sbyte* text = S("42");
		int value = 0, parsed;
		void** values = stackalloc void*[] { &text, &value };
		// The out parameter is written back through &value in its code 6, and the bool result
		// comes back as the int 1.
		Ok(CDotNetInvokeStaticMember(Mscorlib, S("System.Int32"), 0, S("TryParse"), 2, codes, values, 1, &parsed, null));
		Assert.Equal((1, 42), (parsed, value));
	}

	[Fact]
	public void ReadsWhatACallThrew()
	{
		sbyte* message;
		// Parse("x") throws FormatException, so the status is -6578 and thrown holds a handle to
		// that inner exception.
		Assert.Equal(-6578, Call(Mscorlib, null, "System.Int32", 0, "Parse", 6, null, "x"));
		Ok(CDotNetGetExceptionInfo(thrown, null, &message, null, null, null, null));
		Assert.Equal(((FormatException)O(thrown)).Message, T(message));
	}

	[Fact]
	public void ReportsWhatIsNotThere()
	{
		long assembly = Load("mscorlib");
		void* instance;
		// The number given is not a loaded assembly handle.
		Assert.Equal(-6577, CDotNetCreateInstance(987654, S("System.Object"), &instance, 0, null, null, null));
		Assert.Equal(-6579, Call(Mscorlib, null, "No.Such.Type", 0, "M", 0, null));
		// The string "x" does not convert to double, so the only candidate is rejected and the
		// lookup ends in -6580.
		Assert.Equal(-6580, Call(Mscorlib, null, "System.Math", 0, "Sqrt", 0, null, "x"));
		Assert.Equal(-6576, CDotNetLoadAssembly(S("mscorlib"), null));
		Ok(CDotNetDiscardAssemblyHandle(assembly));
		// Once discarded, the handle is refused on a second discard, and a call through it fails
		// with -6595.
		Assert.Equal(-6577, CDotNetDiscardAssemblyHandle(assembly));
		Assert.Equal(-6595, Call(assembly, null, "System.Math", 0, "Sqrt", 0, null, 4));
	}

	[Fact]
	public void CallsGenericTypesAndMembers()
	{
		sbyte* intName = S("System.Int32"), stringName = S("System.String");
		void* list, result;
		uint code = 6, returnType;
		int index = 0, item;
		void* indexPointer = &index;
		Ok(CDotNetCreateGenericInstance(Mscorlib, S("System.Collections.Generic.List`1"), 1, &intName, &list, 0, null, null, null, null));
		Ok(Call(Mscorlib, list, null, 0, "Add", 0, null, 7));
		// The return-type code comes from the getter itself: List<int>'s indexer returns int, so
		// code 6.
		Ok(CDotNetInvokeGenericMember(Mscorlib, null, list, 1, S("Item"), 0, null, 1, null, &code, &indexPointer, &returnType, &item, null));
		Assert.Equal((6u, 7), (returnType, item));
		Ok(CDotNetInvokeGenericInterfaceMember(Mscorlib, S("System.Collections.Generic.IList`1"), 1, &intName, list, 1, S("Item"), 0, null, 1, null, &code, &indexPointer, &returnType, &item, null));
		// Array.Empty<string> returns string[], a type outside the table, so its code is 14 and
		// the value arrives as a handle.
		Ok(CDotNetInvokeGenericStaticMember(Mscorlib, S("System.Array"), 0, null, 0, S("Empty"), 1, &stringName, 0, null, null, null, &returnType, &result, null));
		Assert.Equal((7, 14u, typeof(string[])), (item, returnType, O(result).GetType()));
	}

	[Fact]
	public void NamesTypes()
	{
		sbyte* intName = S("System.Int32"), dictionary = S("System.Collections.Generic.Dictionary`2"), text, closed;
		uint code;
		void* type;
		long count;
		Ok(CDotNetGetTypeFromName(Mscorlib, S("System.Double"), &code, &type));
		Ok(CDotNetGetNumberOfGenericTypeParameters(null, dictionary, &count));
		Ok(CDotNetGetGenericTypeParameter(null, dictionary, 1, &text));
		Assert.Equal((11u, typeof(double), 2L, "TValue"), (code, O(type), count, T(text)));
		// Dictionary`2 has two parameters, so index 2 is out of range.
		Assert.Equal(-6563, CDotNetGetGenericTypeParameter(null, dictionary, 2, &text));
		Ok(CDotNetMakeQualifiedTypeName(Mscorlib, intName, S("[]"), &text));
		Ok(CDotNetMakeClosedGenericTypeName(Mscorlib, S("System.Collections.Generic.List`1"), 1, &intName, &closed));
		Assert.Equal((typeof(int[]), typeof(System.Collections.Generic.List<int>)), (Type.GetType(T(text)), Type.GetType(T(closed))));
		Assert.Equal(-6579, CDotNetGetTypeFromName(0, S("System.Nothing"), &code, null));
	}

	[Fact]
	public void CreatesReadsAndSetsArrays()
	{
		long* lowerBounds = stackalloc long[] { 1, -1 }, lengths = stackalloc long[] { 2, 3 }, index = stackalloc long[] { 2, 0 };
		int* elements = stackalloc int[] { 1, 2, 3, 4, 5, 6 }, back = stackalloc int[6];
		sbyte** strings = stackalloc sbyte*[] { S("x"), S("y") };
		void* array, typed;
		long count;
		double element = 50;
		uint code;
		// The array has lengths {2, 3} and lower bounds {1, -1}, so flat position 3 is [2, -1]
		// with the value 4. The index {2, 0} is flat position 4, which receives 50 converted from
		// double, and [2, 1] is position 5 with the value 6.
		Ok(CDotNetCreateArray(6, 2, lowerBounds, lengths, elements, &array));
		Ok(CDotNetSetArrayElement(array, 11, 2, index, &element));
		Ok(CDotNetGetArrayElements(array, 6, &count, back));
		Assert.Equal((6L, 4, 50, 6), (count, back[3], back[4], ((int[,])O(array))[2, 1]));
		Ok(CDotNetGetArrayElement(array, 11, 2, index, &element));
		Ok(CDotNetGetArrayLowerBound(array, 1, &count));
		Assert.Equal((50.0, -1L), (element, count));
		Assert.Equal(-6563, CDotNetGetArrayLength(array, 2, &count));
		Assert.Equal(-6563, CDotNetSetArrayElements(array, 6, 5, elements));
		// The lengths buffer is reused, so its first entry, 2, sizes the one-dimensional string
		// array.
		Ok(CDotNetCreateTypedArray(Mscorlib, S("System.String"), 1, null, lengths, strings, &typed));
		Ok(CDotNetGetArrayElementType(typed, &code, null, null));
		Assert.Equal((13u, "x,y"), (code, string.Join(",", (string[])O(typed))));
	}

	[Fact]
	public void ConvertsValuesAndEnums()
	{
		double value = 2.5;
		sbyte* text = S("abc");
		void* handle, date = New(Mscorlib, "System.DateTime", 2024, 1, 1);
		int back, day;
		uint code;
		Ok(CDotNetConvertValueToHandle(&value, 11, &handle));
		// Converting 2.5 to int rounds half to even, which gives 2.
		Ok(CDotNetConvertHandleToValue(handle, 6, &back));
		Ok(CDotNetConvertValueToHandle(&text, 13, &handle));
		Assert.Equal(-6581, CDotNetConvertHandleToValue(handle, 6, &day));
		// The first day of 2024 is a Monday, so the enum handle converts to the int 1, and
		// DayOfWeek's underlying type is int, code 6.
		Ok(Call(Mscorlib, date, null, 1, "DayOfWeek", 14, &handle));
		Ok(CDotNetGetEnumType(handle, &code));
		Ok(CDotNetGetEnumValue(handle, &day));
		Assert.Equal((2, 6u, 1), (back, code, day));
		Ok(CDotNetGetEnumTypeFromName(Mscorlib, S("System.StringComparison"), &code));
		// 5 converts to StringComparison.OrdinalIgnoreCase, so "a" and "A" compare as equal.
		Ok(Call(Mscorlib, null, "System.String", 0, "Equals", 1, &back, "a", "A", 5));
		Assert.Equal((6u, 1), (code, back));
	}

	[Fact]
	public void UsesObjectsAndTheirInterfaces()
	{
		void* version = New(Mscorlib, "System.Version", "1.2"), faulty = New(Self, "Faulty"), type, exception, back;
		int equals, hash;
		sbyte* text;
		long assembly;
		IUnknown* unknown;
		Ok(CDotNetObjectEquals(version, New(Mscorlib, "System.Version", "1.2"), &equals, &exception));
		Ok(CDotNetObjectGetHashCode(version, &hash, &exception));
		Ok(CDotNetObjectToString(version, &text, &exception));
		Assert.Equal((1, O(version).GetHashCode(), "1.2"), (equals, hash, T(text)));
		Assert.Equal(-6578, CDotNetObjectToString(faulty, &text, &exception));
		Assert.IsType<InvalidOperationException>(O(exception));
		// Along with the name and type handle, an assembly handle for the type's assembly is
		// returned.
		Ok(CDotNetObjectGetType(faulty, &text, &assembly, &type, &exception));
		Assert.Equal(("Faulty", typeof(Faulty), true), (T(text), O(type), HandleToObject(assembly) != null));
		// The IUnknown pointer obtained for the Version object leads back to that same managed
		// object.
		Ok(CDotNetGetCOMInterface(version, &unknown));
		Ok(CDotNetGetCOMObjectHandle(Mscorlib, S("System.Version"), unknown, &back));
		Assert.Same(O(version), O(back));
	}

	[Fact]
	public void CreatesLicensedTypesOnlyWithTheirKey()
	{
		void* instance;
		// A licensed constructor with no key, or with a wrong one, throws inside the call and
		// reports -6578.
		Assert.Equal(-6578, CDotNetCreateInstance(Self, S("Licensed"), &instance, 0, null, null, null));
		Ok(CDotNetRegisterLicense(Self, S("Licensed"), S("wrong")));
		Assert.Equal(-6578, CDotNetCreateInstance(Self, S("Licensed"), &instance, 0, null, null, null));
		Ok(CDotNetRegisterLicense(Self, S("Licensed"), S("Licensed is a licensed component.")));
		Ok(CDotNetCreateInstance(Self, S("Licensed"), &instance, 0, null, null, null));
	}

	[Fact]
	public void ListsIdentifiersAndGeneratesCode()
	{
		sbyte** strings, references, modules;
		long* children;
		long count;
		int at = 0;
		sbyte** old = stackalloc sbyte*[] { S("Sample_Add_2"), S("Faulty") }, renamed = stackalloc sbyte*[] { S("Sum"), S("Broken") };
		sbyte* message, error, path = S(Path.GetTempFileName());
		// Every type contributes its own identifier followed by those of its members, and children
		// gives each type's member count. Sample has five: Create, the two Adds, and the Name
		// accessors.
		Ok(CDotNetGetIdentifiersForRedefinition(S("Program.Tests"), null, &strings, &children, &count));
		while (T(strings[at]) != "Sample") at++;
		Assert.Equal((5L, "Sample_Create", "Sample_Add_2", "Sample_set_Name"), (children[at], T(strings[at + 1]), T(strings[at + 3]), T(strings[at + 5])));
		// Sample_Add_2 is renamed to Sum, and Faulty to Broken, which also renames all of Faulty's
		// members.
		Ok(CDotNetGenerateCode(S("Program.Tests"), null, path, 0, old, renamed, 2, &references, &modules, &count, &message, &error));
		string code = File.ReadAllText(T(path));
		Assert.Contains("int Sum(CDotNetHandle _instance, int *_result, CDotNetHandle *_exception, int a, int b)\n{\n\tunsigned int _types[] = { 6, 6, 0 };\n\tvoid *_parameters[] = { &a, &b, 0 };\n\treturn CDotNetInvokeMember(Program_Tests_Assembly, \"Sample\", _instance, 0, \"Add\", 2,", code);
		Assert.Contains("int Broken_ToString(", code);
		Assert.DoesNotContain("Sample_Add_2", code);
		Assert.Equal((1L, "System.c", true), (count, T(modules[0]), T(references[0]).StartsWith("System, ")));
		// An assembly that cannot be found reports -6579, and the error text is the loader's
		// message naming it.
		Assert.Equal(-6579, CDotNetGenerateCode(S("No.Such.Assembly"), null, path, 0, null, null, 0, &references, &modules, &count, &message, &error));
		Assert.Contains("No.Such.Assembly", T(error));
	}
}
