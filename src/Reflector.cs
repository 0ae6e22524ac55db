/*
 * Carries out the managed side of a C-callable interface to .NET reflection. Each entry point
 * takes raw pointers from a C caller and converts the data it reads using numeric type codes,
 * which index the static types table. It finds types and members by name, calls them, and writes
 * results back as primitives, newly allocated ANSI strings, or GCHandle handles. Run wraps every
 * call: it clears the caller's exception slot, turns any exception into a negative status code,
 * and keeps the last failure per thread. Instance methods use the Reflector's loaded assembly, and
 * static ones search the assemblies already loaded in the domain. The same type lookup drives the
 * generation of C wrapper source for an assembly's public types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.CVI
{
	/// <summary>Does the managed work of Module1's C functions for one loaded assembly, or none.</summary>
	internal class Reflector : MarshalByRefObject
	{
		/// <summary>
		/// A position in this array is the type code that C callers pass, e.g. 6 is int, 11 is
		/// double, 13 is string and 14 is a handle to any object.
		/// </summary>
		static readonly Type[] types = { typeof(void), typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(char), typeof(string), typeof(object) };
		/// <summary>
		/// Bytes per element in a C buffer for each code: bool takes 4 bytes because C passes it as
		/// an int, and strings and handles take one pointer each; Copy uses this as its stride.
		/// </summary>
		static readonly int[] sizes = { 0, 4, 1, 1, 2, 2, 4, 4, 8, 8, 4, 8, 2, IntPtr.Size, IntPtr.Size };
		/// <summary>
		/// The C spelling of each code, used in generated signatures; char becomes unsigned short
		/// because a .NET char is a 2-byte UTF-16 unit.
		/// </summary>
		static readonly string[] cTypes = { "void", "int", "char", "unsigned char", "short", "unsigned short", "int", "unsigned int", "long long", "unsigned long long", "float", "double", "unsigned short", "char *", "CDotNetHandle" };
		/// <summary>
		/// Maps an assembly's simple name to a registered file path; it is static, so every
		/// Reflector in the domain shares it, and it is guarded by locking itself.
		/// </summary>
		static readonly Dictionary<string, string> paths = new Dictionary<string, string>();
		/// <summary>
		/// License keys registered per type, read back by the Keys license context; guarded by
		/// locking itself.
		/// </summary>
		static readonly Dictionary<Type, string> keys = new Dictionary<Type, string>();
		/// <summary>
		/// The last exception Run caught on this thread; CDotNetGenerateCode reads its message
		/// after a failed run.
		/// </summary>
		[ThreadStatic] static Exception failure;
		/// <summary>
		/// The assembly searched first by the instance entry points; it stays null in a Reflector
		/// that has not loaded or been given one.
		/// </summary>
		Assembly assembly;

		/// <summary>
		/// Carries a chosen status code out to Run; Invoke also catches it to reject a candidate
		/// member whose arguments do not convert.
		/// </summary>
		class Status : Exception
		{
			internal readonly int Code;
			internal Status(int code, string message = null) : base(message) { Code = code; }
		}

		/// <summary>
		/// Once installed as LicenseManager's current context, this supplies the registered key for
		/// a type, or null when none is registered.
		/// </summary>
		class Keys : LicenseContext
		{
			public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
			{
				lock (keys) return keys.TryGetValue(type, out string key) ? key : null;
			}
		}

		/// <summary>
		/// Clears the caller's exception slot before the action runs, so a stale handle is not left
		/// there after a call that succeeds.
		/// </summary>
		static int Run(Action action, IntPtr exception = default)
		{
			Write(exception, 14, null);
			try
			{
				action();
				return 0;
			}
			catch (Exception e)
			{
				failure = e;
				// Reflection wraps an exception thrown by the called member, so the caller gets a
				// handle to the inner exception and status -6578.
				if (e is TargetInvocationException)
				{
					Write(exception, 14, e.InnerException);
					return -6578;
				}
				// For example a Status(-6580) returns -6580, an out-of-range index returns -6563,
				// and any other exception, such as an overflow or a null dereference, returns
				// -6595.
				return e is Status status ? status.Code : e is IndexOutOfRangeException || e is ArgumentOutOfRangeException ? -6563 : -6595;
			}
		}

		/// <summary>
		/// Any type outside the table maps to 14, the handle code: for DateTime, IndexOf gives -1,
		/// the cast makes that 4294967295, and Min returns 14.
		/// </summary>
		static uint Code(Type type) => Math.Min((uint)Array.IndexOf(types, type), 14u);
		/// <summary>
		/// Only codes 1 to 14 pass: for code 0 the subtraction wraps to 4294967295, so void, like
		/// any code above 14, is rejected with -6581.
		/// </summary>
		static Type TypeOf(uint code) => code - 1 < 14 ? types[code] : throw new Status(-6581);
		static Type Elem(Type type) => type.IsByRef ? type.GetElementType() : type;
		static string Str(IntPtr p) => Marshal.PtrToStringAnsi(p);
		/// <summary>
		/// A null array pointer yields null rather than an empty array, which callers take to mean
		/// that no names were given.
		/// </summary>
		static string[] Strs(IntPtr p, ulong count) => p == default ? null : Enumerable.Range(0, (int)count).Select(i => Str(Marshal.ReadIntPtr(p, i * IntPtr.Size))).ToArray();
		/// <summary>
		/// Each entry is a 64-bit C integer; the checked cast makes a value outside int's range
		/// throw OverflowException, which Run reports as -6595.
		/// </summary>
		static int[] Ints(IntPtr p, ulong count) => Enumerable.Range(0, (int)count).Select(i => checked((int)Marshal.ReadInt64(p, i * 8))).ToArray();
		/// <summary>
		/// A handle is a GCHandle turned into a pointer, and a null pointer stands for a null
		/// object.
		/// </summary>
		static object Obj(IntPtr handle) => handle == default ? null : GCHandle.FromIntPtr(handle).Target;
		static Array Arr(IntPtr handle) => (Array)Obj(handle);
		static int Index(ulong index, int count) => index < (ulong)count ? (int)index : throw new Status(-6563);

		/// <summary>
		/// Bool arrives as a C int where any non-zero value is true, char as a 16-bit unit, and
		/// strings and handles as pointers; the remaining codes are read as the matching primitive.
		/// </summary>
		static object Read(IntPtr p, uint code) => code switch
		{
			1 => Marshal.ReadInt32(p) != 0,
			12 => (char)Marshal.ReadInt16(p),
			13 => Str(Marshal.ReadIntPtr(p)),
			14 => Obj(Marshal.ReadIntPtr(p)),
			_ => Marshal.PtrToStructure(p, TypeOf(code)),
		};

		static void Write(IntPtr p, uint code, object value)
		{
			// A null destination or code 0 means the caller wants no value, so nothing is written.
			if (p == default || code == 0)
			{
				return;
			}
			value = Coerce(value, TypeOf(code));
			// Codes 13 and 14 store a pointer. A string is copied into new unmanaged memory, and
			// an object gets a new GCHandle, which CDotNetDiscardHandle frees.
			if (code > 12)
			{
				Marshal.WriteIntPtr(p, code == 13 ? Marshal.StringToHGlobalAnsi((string)value) : value == null ? default : GCHandle.ToIntPtr(GCHandle.Alloc(value)));
			}
			else
			{
				// Booleans are written as a 4-byte 1 or 0, and chars as a 16-bit integer, to match
				// the C-side sizes.
				Marshal.StructureToPtr(code == 1 ? (bool)value ? 1 : 0 : code == 12 ? (short)(char)value : value, p, false);
			}
		}

		static object Coerce(object value, Type type)
		{
			type = Elem(type);
			// Null passes only into reference types, and a value already of the target type passes
			// unchanged.
			if (value == null ? !type.IsValueType : type.IsInstanceOfType(value))
			{
				return value;
			}
			try
			{
				// An enum target accepts its underlying number, so an int 5 becomes the enum
				// member whose value is 5. Otherwise Convert.ChangeType applies, so an int 16
				// becomes 16.0 for a double parameter and a double 2.5 becomes 2 for an int.
				return type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
			}
			catch (Exception)
			{
				// Every failed conversion, whatever its exception, becomes -6581, the code Invoke
				// catches to try the next candidate.
				throw new Status(-6581);
			}
		}

		static Type Find(Assembly assembly, string name)
		{
			// Searches the given assembly first, then Type.GetType, then every assembly loaded in
			// the current domain, keeping the first match.
			Type type = assembly?.GetType(name) ?? Type.GetType(name);
			foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = type ?? loaded.GetType(name);
			}
			return type ?? throw new Status(-6579);
		}

		Type Find(IntPtr name, ulong count, IntPtr typeArguments)
		{
			Type type = Find(assembly, Str(name));
			// A count above zero closes a generic definition, e.g.
			// "System.Collections.Generic.List`1" with the single name "System.Int32" gives
			// List<int>.
			return count > 0 ? type.MakeGenericType(Types(count, typeArguments)) : type;
		}

		/// <summary>
		/// Returns null when the names pointer is null; Invoke reads that as "no method type
		/// arguments".
		/// </summary>
		Type[] Types(ulong count, IntPtr names) => Strs(names, count)?.Select(name => Find(assembly, name)).ToArray();

		/// <summary>Picks the member whose parameters the arguments convert to, exact types first.</summary>
		object Invoke(Type type, object target, int kind, string name, ulong numGeneric, IntPtr generic, ulong count, IntPtr names, IntPtr codes, IntPtr values, out Type returns)
		{
			// Each slot in values points at one argument in the layout given by the matching
			// 32-bit code, and by-ref results are later written back through these same pointers.
			IntPtr[] pointers = Enumerable.Range(0, (int)count).Select(i => Marshal.ReadIntPtr(values, i * IntPtr.Size)).ToArray();
			uint[] code = Enumerable.Range(0, (int)count).Select(i => (uint)Marshal.ReadInt32(codes, i * 4)).ToArray();
			object[] args = pointers.Select((p, i) => Read(p, code[i])).ToArray();
			string[] typeNames = Strs(names, count);
			// FlattenHierarchy lets static lookups also find public static members declared on
			// base types.
			BindingFlags flags = BindingFlags.Public | (target == null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
			if (kind == 3 || kind == 4)
			{
				FieldInfo field = type.GetField(name, flags);
				// A field read (kind 3) takes no arguments and a field write (kind 4) takes
				// exactly one, so count must equal kind minus 3.
				if (field == null || count != (ulong)(kind - 3))
				{
					throw new Status(-6580);
				}
				returns = kind == 3 ? field.FieldType : typeof(void);
				if (kind == 3)
				{
					return field.GetValue(target);
				}
				field.SetValue(target, Coerce(args[0], field.FieldType));
				return null;
			}
			Type[] generics = Types(numGeneric, generic);
			// Constructors are chosen by the name ".ctor" alone. Kind 0 means methods, kind 1
			// property getters and kind 2 setters, and any other kind finds nothing, which ends in
			// -6580.
			IEnumerable<MethodBase> members = name == ".ctor" ? type.GetConstructors()
				: kind == 0 ? type.GetMethods(flags).Where(m => m.Name == name)
				: kind == 1 || kind == 2 ? type.GetProperties(flags).Where(p => p.Name == name).Select(p => kind == 1 ? p.GetGetMethod() : p.GetSetMethod())
				: new MethodBase[0];
			// Candidates need the same parameter count and generic arity, and are tried in order
			// of how many parameters differ from the runtime argument types. For String.Equals
			// with "a", "A" and 5, the overload taking (string, string, StringComparison) differs
			// only in its last parameter, and the 5 then converts to the enum.
			foreach (MethodBase member in members.Where(m => m != null && m.GetParameters().Length == args.Length && (m.IsGenericMethodDefinition ? m.GetGenericArguments().Length == (int)numGeneric : numGeneric == 0))
				.OrderBy(m => m.GetParameters().Where((p, i) => args[i]?.GetType() != Elem(p.ParameterType)).Count()))
			{
				MethodBase method = generics == null ? member : ((MethodInfo)member).MakeGenericMethod(generics);
				ParameterInfo[] parameters = method.GetParameters();
				object[] converted;
				try
				{
					// A supplied type name must match the parameter type's full or short name,
					// which lets a caller pick between overloads that both accept the values.
					converted = parameters.Select((p, i) => typeNames?[i] == null || typeNames[i] == p.ParameterType.FullName || typeNames[i] == p.ParameterType.Name ? Coerce(args[i], p.ParameterType) : throw new Status(-6580)).ToArray();
				}
				catch (Status)
				{
					// A conversion failure only rules out this candidate; an exception thrown by
					// the invoked member is not caught here and reaches Run.
					continue;
				}
				object result = method is ConstructorInfo constructor ? constructor.Invoke(converted) : method.Invoke(target, converted);
				// Reflection updates converted for by-ref parameters, so out values such as
				// Int32.TryParse's result are written back in the caller's own codes.
				for (int i = 0; i < parameters.Length; i++)
				{
					if (parameters[i].ParameterType.IsByRef)
					{
						Write(pointers[i], code[i], converted[i]);
					}
				}
				// A constructor reports the constructed type as its result type.
				returns = (method as MethodInfo)?.ReturnType ?? type;
				return result;
			}
			throw new Status(-6580);
		}

		int Member(IntPtr typeName, ulong numGeneric, IntPtr generic, IntPtr instance, bool isStatic, int kind, IntPtr name, ulong numMemberGeneric, IntPtr memberGeneric, ulong count, IntPtr names, IntPtr codes, IntPtr values, IntPtr returnCode, uint returnType, IntPtr returnValue, IntPtr exception) => Run(() =>
		{
			object target = isStatic ? null : Obj(instance);
			// An instance call without a type name uses the object's runtime type; a type name can
			// instead select an interface or base type.
			Type type = typeName == default && !isStatic ? target.GetType() : Find(typeName, numGeneric, generic);
			object result = Invoke(type, target, kind, Str(name), numMemberGeneric, memberGeneric, count, names, codes, values, out Type returns);
			// When the caller supplies a code pointer, the code of the actual return type is both
			// reported and used to write the value, so a string[] return yields 14 and a handle.
			if (returnCode != default)
			{
				Write(returnCode, 7, returnType = Code(returns));
			}
			Write(returnValue, returnType, result);
		}, exception);

		/// <summary>
		/// With a domain, the Reflector is created inside it and this code receives a proxy, so
		/// later calls run in that domain.
		/// </summary>
		internal static Reflector CreateReflector(AppDomain domain) => domain == null ? new Reflector() : (Reflector)domain.CreateInstanceAndUnwrap(typeof(Reflector).Assembly.FullName, typeof(Reflector).FullName);

		internal static void OnUnloadAppDomain()
		{
			lock (paths) paths.Clear();
			lock (keys) keys.Clear();
		}

		internal static int CDotNetRegisterAssemblyPath(IntPtr name, IntPtr path) => Run(() => { lock (paths) paths[new AssemblyName(Str(name)).Name] = Str(path); });

		internal static int CDotNetLoadAssembly(AppDomain domain, IntPtr name, IntPtr path, ref Reflector reflector)
		{
			Reflector loaded = null;
			// On failure loaded stays null, so the caller's reflector is cleared rather than left
			// at an older value.
			int status = Run(() => loaded = CreateReflector(domain).Load(Str(name), Str(path)));
			reflector = loaded;
			return status;
		}

		Reflector Load(string name, string path)
		{
			// An explicit path wins, and a registered path comes next; with neither, the assembly
			// loads by name.
			lock (paths) if (path == null) paths.TryGetValue(new AssemblyName(name).Name, out path);
			try
			{
				assembly = path == null ? Assembly.Load(name) : Assembly.LoadFrom(path);
			}
			catch (IOException e)
			{
				// FileNotFoundException is an IOException, so an assembly that cannot be found
				// reports -6579 with the loader's message.
				throw new Status(-6579, e.Message);
			}
			return this;
		}

		internal int CDotNetCreateInstance(IntPtr name, IntPtr instance, ulong count, IntPtr codes, IntPtr values, IntPtr exception) => CDotNetCreateGenericInstance(name, 0, default, instance, count, default, codes, values, exception);

		/// <summary>
		/// Constructors take no type names here, and the new object is returned to the caller as a
		/// handle.
		/// </summary>
		internal int CDotNetCreateGenericInstance(IntPtr name, ulong numGeneric, IntPtr generic, IntPtr instance, ulong count, IntPtr names, IntPtr codes, IntPtr values, IntPtr exception) => Run(() => Write(instance, 14, Invoke(Find(name, numGeneric, generic), null, 0, ".ctor", 0, default, count, names, codes, values, out _)), exception);

		internal int CDotNetInvokeMember(IntPtr typeName, IntPtr instance, int kind, IntPtr name, ulong count, IntPtr codes, IntPtr values, uint returnType, IntPtr returnValue, IntPtr exception) => Member(typeName, 0, default, instance, false, kind, name, 0, default, count, default, codes, values, default, returnType, returnValue, exception);

		internal int CDotNetInvokeStaticMember(IntPtr typeName, int kind, IntPtr name, ulong count, IntPtr codes, IntPtr values, uint returnType, IntPtr returnValue, IntPtr exception) => Member(typeName, 0, default, default, true, kind, name, 0, default, count, default, codes, values, default, returnType, returnValue, exception);

		/// <summary>
		/// Passes the return-type pointer as the code slot and 0 as the fixed code, so Member
		/// chooses the code from the member's actual return type.
		/// </summary>
		internal int CDotNetInvokeGenericMember(IntPtr typeName, IntPtr instance, int kind, IntPtr name, ulong numMemberGeneric, IntPtr memberGeneric, ulong count, IntPtr names, IntPtr codes, IntPtr values, IntPtr returnType, IntPtr returnValue, IntPtr exception) => Member(typeName, 0, default, instance, false, kind, name, numMemberGeneric, memberGeneric, count, names, codes, values, returnType, 0, returnValue, exception);

		internal int CDotNetInvokeGenericStaticMember(IntPtr typeName, ulong numGeneric, IntPtr generic, int kind, IntPtr name, ulong numMemberGeneric, IntPtr memberGeneric, ulong count, IntPtr names, IntPtr codes, IntPtr values, IntPtr returnType, IntPtr returnValue, IntPtr exception) => Member(typeName, numGeneric, generic, default, true, kind, name, numMemberGeneric, memberGeneric, count, names, codes, values, returnType, 0, returnValue, exception);

		internal int CDotNetInvokeGenericInterfaceMember(IntPtr typeName, ulong numGeneric, IntPtr generic, IntPtr instance, int kind, IntPtr name, ulong numMemberGeneric, IntPtr memberGeneric, ulong count, IntPtr names, IntPtr codes, IntPtr values, IntPtr returnType, IntPtr returnValue, IntPtr exception) => Member(typeName, numGeneric, generic, instance, false, kind, name, numMemberGeneric, memberGeneric, count, names, codes, values, returnType, 0, returnValue, exception);

		/// <summary>
		/// Each output is optional, since Write skips null pointers; strings are new unmanaged
		/// copies for the caller to free.
		/// </summary>
		internal static int CDotNetGetExceptionInfo(IntPtr exception, IntPtr innerException, IntPtr message, IntPtr source, IntPtr stackTrace, IntPtr targetSite, IntPtr helpLink) => Run(() =>
		{
			Exception e = (Exception)Obj(exception);
			Write(innerException, 14, e.InnerException);
			Write(message, 13, e.Message);
			Write(source, 13, e.Source);
			Write(stackTrace, 13, e.StackTrace);
			Write(targetSite, 13, e.TargetSite?.ToString());
			Write(helpLink, 13, e.HelpLink);
		});

		/// <summary>
		/// Returns 0 for every input, including a null handle.
		/// </summary>
		internal static int CDotNetDiscardHandle(IntPtr handle)
		{
			if (handle != default)
			{
				GCHandle.FromIntPtr(handle).Free();
			}
			return 0;
		}

		/// <summary>
		/// Returns a null pointer instead of throwing when allocation fails or the size cannot be
		/// represented.
		/// </summary>
		internal static IntPtr CDotNetAllocateMemory(ulong size)
		{
			try
			{
				return Marshal.AllocHGlobal(new IntPtr((long)size));
			}
			catch (Exception)
			{
				return default;
			}
		}

		internal static void CDotNetFreeMemory(IntPtr ptr) => Marshal.FreeHGlobal(ptr);

		internal static int CDotNetCreateArray(uint elementType, ulong rank, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array) => Run(() => NewArray(TypeOf(elementType), rank, lowerBounds, lengths, elements, array));

		/// <summary>
		/// With a null reflector, no assembly is searched first and Find relies on Type.GetType and
		/// the loaded assemblies.
		/// </summary>
		internal static int CDotNetCreateTypedArray2(Reflector reflector, IntPtr elementTypeName, ulong rank, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array) => Run(() => NewArray(Find(reflector?.assembly, Str(elementTypeName)), rank, lowerBounds, lengths, elements, array));

		static void NewArray(Type type, ulong rank, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array)
		{
			int[] length = Ints(lengths, rank);
			// Lower bounds default to zero when the pointer is null; lengths and bounds are arrays
			// of rank 64-bit values.
			Array created = Array.CreateInstance(type, length, lowerBounds == default ? new int[length.Length] : Ints(lowerBounds, rank));
			// The buffer is read in the element type's own code, and a null buffer leaves every
			// element at its default.
			Copy(created, Code(type), elements, true);
			Write(array, 14, created);
		}

		/// <summary>
		/// Treats the C buffer as the array's elements in row-major order, so the last dimension
		/// varies fastest.
		/// </summary>
		static void Copy(Array array, uint code, IntPtr buffer, bool set)
		{
			int size = sizes[Code(TypeOf(code))];
			for (long k = 0; buffer != default && k < array.LongLength; k++)
			{
				int[] index = new int[array.Rank];
				long rest = k;
				// Turns the flat position k into indices from the last dimension back to the
				// first. With lengths {2, 3} and lower bounds {1, -1}, k = 4 gives index[1] = -1 +
				// 4 % 3 = 0, rest 1, and index[0] = 1 + 1 % 2 = 2, i.e. element [2, 0].
				for (int d = array.Rank - 1; d >= 0; rest /= array.GetLength(d--))
				{
					index[d] = array.GetLowerBound(d) + (int)(rest % array.GetLength(d));
				}
				Element(array, code, new IntPtr(buffer.ToInt64() + k * size), index, set);
			}
		}

		static void Element(Array array, uint code, IntPtr element, int[] index, bool set)
		{
			if (set)
			{
				// The value is read in the caller's code and then converted to the element type,
				// so a double 50 can be stored into an int array.
				array.SetValue(Coerce(Read(element, code), array.GetType().GetElementType()), index);
			}
			else
			{
				Write(element, code, array.GetValue(index));
			}
		}

		static int ElementAt(IntPtr array, uint code, ulong rank, IntPtr indices, IntPtr element, bool set) => Run(() =>
		{
			Array a = Arr(array);
			// The caller must give exactly one 64-bit index per dimension, otherwise -6563.
			Element(a, code, element, Ints(indices, rank == (ulong)a.Rank ? rank : throw new Status(-6563)), set);
		});

		static int Bound(IntPtr array, ulong dimension, IntPtr result, Func<Array, int, int> get) => Run(() =>
		{
			Array a = Arr(array);
			// Dimensions count from 0, and a result for dimension Rank or above is refused with
			// -6563; it is written as a 64-bit integer.
			Write(result, 8, get(a, Index(dimension, a.Rank)));
		});

		/// <summary>
		/// Reports a type's code, full name and handle, and gives the caller a new Reflector over
		/// the type's assembly; on failure the caller's reflector is set to null.
		/// </summary>
		static int Describe(Func<Type> get, IntPtr code, IntPtr name, IntPtr type, IntPtr exception, ref Reflector reflector)
		{
			Reflector owner = null;
			int status = Run(() =>
			{
				Type found = get();
				Write(code, 7, Code(found));
				Write(name, 13, found.FullName);
				Write(type, 14, found);
				owner = new Reflector { assembly = found.Assembly };
			}, exception);
			reflector = owner;
			return status;
		}

		internal static int CDotNetGetArrayElementType(IntPtr array, IntPtr elementType, ref Reflector reflector, IntPtr elementTypeName) => Describe(() => Arr(array).GetType().GetElementType(), elementType, elementTypeName, default, default, ref reflector);

		internal static int CDotNetGetArrayRank(IntPtr array, IntPtr rank) => Run(() => Write(rank, 8, Arr(array).Rank));

		internal static int CDotNetGetArrayLowerBound(IntPtr array, ulong dimension, IntPtr lowerBound) => Bound(array, dimension, lowerBound, (a, d) => a.GetLowerBound(d));

		internal static int CDotNetGetArrayLength(IntPtr array, ulong dimension, IntPtr length) => Bound(array, dimension, length, (a, d) => a.GetLength(d));

		/// <summary>
		/// The count is written first; the buffer must hold every element at the size of the given
		/// code.
		/// </summary>
		internal static int CDotNetGetArrayElements(IntPtr array, uint elementType, IntPtr numElements, IntPtr elements) => Run(() =>
		{
			Array a = Arr(array);
			Write(numElements, 8, a.LongLength);
			Copy(a, elementType, elements, false);
		});

		internal static int CDotNetSetArrayElements(IntPtr array, uint elementType, ulong numElements, IntPtr elements) => Run(() =>
		{
			Array a = Arr(array);
			// The count must match the array's total length exactly, otherwise -6563 and nothing
			// is copied.
			Copy(numElements == (ulong)a.LongLength ? a : throw new Status(-6563), elementType, elements, true);
		});

		internal static int CDotNetGetArrayElement(IntPtr array, uint elementType, ulong rank, IntPtr indices, IntPtr element) => ElementAt(array, elementType, rank, indices, element, false);

		internal static int CDotNetSetArrayElement(IntPtr array, uint elementType, ulong rank, IntPtr indices, IntPtr element) => ElementAt(array, elementType, rank, indices, element, true);

		internal static int CDotNetConvertValueToHandle(IntPtr value, uint typeId, IntPtr handle) => Run(() => Write(handle, 14, Read(value, typeId)));

		/// <summary>
		/// The boxed value converts to the requested code through Coerce, so a string "abc" asked
		/// for as int fails with -6581.
		/// </summary>
		internal static int CDotNetConvertHandleToValue(IntPtr handle, uint typeId, IntPtr value) => Run(() => Write(value, typeId, Obj(handle)));

		internal static int CDotNetGetEnumType(IntPtr handle, IntPtr typeId) => Run(() => Write(typeId, 7, Code(Enum.GetUnderlyingType(Obj(handle).GetType()))));

		internal static int CDotNetGetEnumValue(IntPtr handle, IntPtr value) => Run(() =>
		{
			object e = Obj(handle);
			// Writes the enum in its underlying type's code, e.g. DayOfWeek.Monday as the int 1.
			Write(value, Code(Enum.GetUnderlyingType(e.GetType())), e);
		});

		internal int CDotNetGetEnumTypeFromName(IntPtr typeName, IntPtr typeId) => EnumType(assembly, typeName, typeId);

		internal static int CDotNetGetEnumTypeFromName2(IntPtr typeName, IntPtr typeId) => EnumType(null, typeName, typeId);

		static int EnumType(Assembly assembly, IntPtr typeName, IntPtr typeId) => Run(() => Write(typeId, 7, Code(Enum.GetUnderlyingType(Find(assembly, Str(typeName))))));

		internal int CDotNetGetTypeFromName(IntPtr typeName, IntPtr typeId, IntPtr type) => TypeFromName(assembly, typeName, typeId, type);

		internal static int CDotNetGetTypeFromName2(IntPtr typeName, IntPtr typeId, IntPtr type) => TypeFromName(null, typeName, typeId, type);

		static int TypeFromName(Assembly assembly, IntPtr typeName, IntPtr typeId, IntPtr type) => Run(() =>
		{
			Type found = Find(assembly, Str(typeName));
			Write(typeId, 7, Code(found));
			Write(type, 14, found);
		});

		/// <summary>
		/// For an open definition such as "System.Collections.Generic.Dictionary`2" this returns
		/// its parameters TKey and TValue.
		/// </summary>
		static Type[] GenericArguments(IntPtr instance, IntPtr typeName) => (instance == default ? Find(null, Str(typeName)) : Obj(instance).GetType()).GetGenericArguments();

		internal static int CDotNetGetNumberOfGenericTypeParameters(IntPtr instance, IntPtr typeName, IntPtr count) => Run(() => Write(count, 8, GenericArguments(instance, typeName).Length));

		internal static int CDotNetGetGenericTypeParameter(IntPtr instance, IntPtr typeName, ulong index, IntPtr parameter) => Run(() =>
		{
			Type[] arguments = GenericArguments(instance, typeName);
			Type argument = arguments[Index(index, arguments.Length)];
			// Generic parameters have no full name, which is why the short name is the fallback.
			Write(parameter, 13, argument.FullName ?? argument.Name);
		});

		internal int CDotNetMakeQualifiedTypeName(IntPtr typeName, IntPtr qualifier, IntPtr qualifiedTypeName) => Run(() =>
		{
			Type type = Find(assembly, Str(typeName));
			// Produces an assembly-qualified name with the qualifier after the type's name, e.g.
			// "System.Int32" and "[]" give "System.Int32[], " followed by the assembly's full
			// name.
			Write(qualifiedTypeName, 13, type.FullName + Str(qualifier) + ", " + type.Assembly.FullName);
		});

		internal int CDotNetMakeClosedGenericTypeName(IntPtr typeName, ulong count, IntPtr typeArguments, IntPtr closedTypeName) => Run(() => Write(closedTypeName, 13, Find(typeName, count, typeArguments).AssemblyQualifiedName));

		/// <summary>
		/// Looks up object's own method with object-typed parameters and calls it through
		/// reflection. An override's exception therefore arrives as TargetInvocationException, and
		/// Run reports it as -6578.
		/// </summary>
		static object Call(object target, string name, params object[] args) => typeof(object).GetMethod(name, args.Select(a => typeof(object)).ToArray()).Invoke(target, args);

		internal static int CDotNetObjectEquals(IntPtr object1, IntPtr object2, IntPtr equals, IntPtr exception) => Run(() => Write(equals, 1, Call(Obj(object1), "Equals", Obj(object2))), exception);

		internal static int CDotNetObjectGetHashCode(IntPtr obj, IntPtr hashCode, IntPtr exception) => Run(() => Write(hashCode, 6, Call(Obj(obj), "GetHashCode")), exception);

		internal static int CDotNetObjectToString(IntPtr obj, IntPtr objectString, IntPtr exception) => Run(() => Write(objectString, 13, Call(Obj(obj), "ToString")), exception);

		internal static int CDotNetObjectGetType(IntPtr obj, IntPtr typeName, ref Reflector reflector, IntPtr type, IntPtr exception) => Describe(() => Obj(obj).GetType(), default, typeName, type, exception, ref reflector);

		internal static int CDotNetGetCOMInterface(IntPtr handle, IntPtr interfacePtr) => Run(() => Write(interfacePtr, 8, Marshal.GetIUnknownForObject(Obj(handle)).ToInt64()));

		internal int CDotNetGetCOMObjectHandle(IntPtr typeName, IntPtr interfacePtr, IntPtr handle) => Run(() =>
		{
			Type type = Find(assembly, Str(typeName));
			object found = Marshal.GetObjectForIUnknown(interfacePtr);
			// Reuses the object behind the interface pointer when it already has the requested
			// type, and otherwise asks for a wrapper of that type.
			Write(handle, 14, type.IsInstanceOfType(found) ? found : Marshal.GetTypedObjectForIUnknown(interfacePtr, type));
		});

		internal int CDotNetRegisterLicense(IntPtr typeName, IntPtr licenseKey) => Run(() =>
		{
			Type type = Find(assembly, Str(typeName));
			lock (keys)
			{
				keys[type] = Str(licenseKey);
				// The Keys context is installed only once and stays in place, so later
				// registrations just add keys to the table.
				if (!(LicenseManager.CurrentContext is Keys))
				{
					LicenseManager.CurrentContext = new Keys();
				}
			}
		});

		/// <summary>
		/// Makes a C identifier by replacing every character that is not a letter or digit, e.g.
		/// "Program.Tests" becomes "Program_Tests".
		/// </summary>
		static string Id(string name) => new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

		/// <summary>
		/// Lists the exported classes and non-enum structs that are not open generics, with their
		/// constructors and declared public non-generic methods; accessors such as get_Name are
		/// included as methods.
		/// </summary>
		List<(string id, Type type, List<(string id, MethodBase member)> members)> Wrapped() => assembly.GetExportedTypes().Where(t => (t.IsClass || t.IsValueType && !t.IsEnum) && !t.ContainsGenericParameters).Select(t =>
		{
			var seen = new Dictionary<string, int>();
			string id = Id(t.FullName);
			return (id, t, t.GetConstructors().Concat<MethodBase>(t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => !m.IsGenericMethod)).Select(m =>
			{
				string name = m is ConstructorInfo ? "Create" : m.Name;
				// Counts each name within its type: constructors are all named Create, and the
				// second Add becomes Add_2.
				int n = seen[name] = seen.TryGetValue(name, out n) ? n + 1 : 1;
				return (id + "_" + Id(name) + (n > 1 ? "_" + n : ""), m);
			}).ToList());
		}).ToList();

		internal static int CDotNetGetIdentifiers(IntPtr asmName, IntPtr asmPath, ref string[][] identifiers)
		{
			string[][] found = null;
			// Each inner array starts with a type's identifier and is followed by its members'
			// identifiers.
			int status = Run(() => found = new Reflector().Load(Str(asmName), Str(asmPath)).Wrapped().Select(t => t.members.Select(m => m.id).Prepend(t.id).ToArray()).ToArray());
			identifiers = found;
			return status;
		}

		internal static int CDotNetGenerateCode(IntPtr asmName, IntPtr asmPath, string targetPath, string[] oldNames, string[] newNames, ref string[] references, ref string[] modules, ref string message)
		{
			Assembly[] used = null;
			string text = null;
			int status = Run(() => text = new Reflector().Load(Str(asmName), Str(asmPath)).Generate(targetPath, oldNames, newNames, out used));
			references = used?.Select(a => a.FullName).ToArray();
			modules = used?.Select(a => Id(a.GetName().Name) + ".c").ToArray();
			// On failure the message is the exception's own message, and on success it is the
			// summary from Generate.
			message = status < 0 ? failure.Message : text;
			return status;
		}

		string Generate(string targetPath, string[] oldNames, string[] newNames, out Assembly[] used)
		{
			var wrapped = Wrapped();
			string handle = Id(assembly.GetName().Name);
			// The generated C code declares the entry points it calls and holds one assembly
			// handle. Its Initialize function loads the assembly by full name, and its Close
			// function discards the handle and zeroes it.
			var code = new StringBuilder($$"""
				/* C wrappers for {{assembly.FullName}}, calling the .NET assembly through the library's C functions. */
				typedef void *CDotNetHandle;
				typedef long long CDotNetAssemblyHandle;
				int CDotNetLoadAssembly(const char *, CDotNetAssemblyHandle *);
				int CDotNetDiscardAssemblyHandle(CDotNetAssemblyHandle);
				int CDotNetCreateInstance(CDotNetAssemblyHandle, const char *, void *, unsigned long long, unsigned int *, void **, CDotNetHandle *);
				int CDotNetInvokeMember(CDotNetAssemblyHandle, const char *, CDotNetHandle, int, const char *, unsigned long long, unsigned int *, void **, unsigned int, void *, CDotNetHandle *);
				int CDotNetInvokeStaticMember(CDotNetAssemblyHandle, const char *, int, const char *, unsigned long long, unsigned int *, void **, unsigned int, void *, CDotNetHandle *);

				static CDotNetAssemblyHandle {{handle}}_Assembly;

				int {{handle}}_Initialize(void)
				{
					return CDotNetLoadAssembly("{{assembly.FullName}}", &{{handle}}_Assembly);
				}

				int {{handle}}_Close(void)
				{
					int status = CDotNetDiscardAssemblyHandle({{handle}}_Assembly);
					{{handle}}_Assembly = 0;
					return status;
				}


				""");
			foreach (var type in wrapped)
			{
				// A renamed type renames every member that has no rename of its own, by swapping
				// the type prefix; with "Faulty" mapped to "Broken", "Faulty_ToString" becomes
				// "Broken_ToString".
				int renamed = Array.IndexOf(oldNames, type.id);
				foreach (var (id, member) in type.members)
				{
					int i = Array.IndexOf(oldNames, id);
					code.Append(Function(i >= 0 ? newNames[i] : renamed >= 0 ? newNames[renamed] + id.Substring(type.id.Length) : id, handle + "_Assembly", type.type, member));
				}
			}
			// Collects the assemblies of every parameter and return type, leaving out the wrapped
			// assembly and the core library, so the caller can add them as references and modules.
			used = wrapped.SelectMany(t => t.members).SelectMany(m => m.member.GetParameters().Select(p => p.ParameterType).Append((m.member as MethodInfo)?.ReturnType ?? typeof(void)))
				.Select(t => t.Assembly).Where(a => a != assembly && a != typeof(object).Assembly).Distinct().ToArray();
			File.WriteAllText(targetPath, code.ToString());
			return $"Wrote {wrapped.Sum(t => t.members.Count)} functions for {wrapped.Count} types to {targetPath}.";
		}

		static string Function(string name, string handle, Type type, MethodBase member)
		{
			ParameterInfo[] parameters = member.GetParameters();
			// A constructor returns its new object through a handle, so it is treated as returning
			// code 14.
			uint result = member is MethodInfo method ? Code(method.ReturnType) : 14;
			bool instance = member is MethodInfo && !member.IsStatic;
			var arguments = new List<string>();
			if (instance)
			{
				arguments.Add("CDotNetHandle _instance");
			}
			if (result != 0)
			{
				// A void method gets no result parameter.
				arguments.Add(cTypes[result] + " *_result");
			}
			arguments.Add("CDotNetHandle *_exception");
			// Parameters follow the fixed handle, result and exception parameters in declaration
			// order, and a by-ref parameter becomes a pointer.
			arguments.AddRange(parameters.Select(p => cTypes[Code(Elem(p.ParameterType))] + (p.ParameterType.IsByRef ? " *" : " ") + p.Name));
			string call = member is ConstructorInfo ? "CDotNetCreateInstance(" + handle + $", \"{type.FullName}\", _result, "
				: (instance ? "CDotNetInvokeMember(" + handle + $", \"{type.FullName}\", _instance, " : "CDotNetInvokeStaticMember(" + handle + $", \"{type.FullName}\", ") + $"0, \"{member.Name}\", ";
			// Constructors pass _result as the instance slot, so they need no return code. Methods
			// pass their return code, and code 0 goes with a null result pointer.
			string tail = member is ConstructorInfo ? "" : $", {result}, " + (result == 0 ? "0" : "_result");
			return $$"""
				int {{name}}({{string.Join(", ", arguments)}})
				{
					unsigned int _types[] = { {{string.Concat(parameters.Select(p => Code(Elem(p.ParameterType)) + ", "))}}0 };
					void *_parameters[] = { {{string.Concat(parameters.Select(p => (p.ParameterType.IsByRef ? "" : "&") + p.Name + ", "))}}0 };
					return {{call}}{{parameters.Length}}, _types, _parameters{{tail}}, _exception);
				}


				""";
		}
	}
}
