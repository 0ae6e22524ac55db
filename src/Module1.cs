/*
 * Exposes a flat, pointer-based entry layer over Reflector for native callers: most CDotNet
 * methods turn raw pointers into IntPtr or marshal ANSI strings, pass the call to a static or
 * instance Reflector method, and return its int status, with negative values treated as failure.
 * Reflector instances reach native code as long handles kept in one locked dictionary, which
 * HandleToObject, the ownership method and the discard method share. A caller gets a handle from
 * CDotNetLoadAssembly, CDotNetGetArrayElementType or CDotNetObjectGetType, passes it to the
 * per-assembly calls, and releases it with CDotNetDiscardAssemblyHandle. Native strings and string
 * arrays come from the HGlobal heap through AllocateHandle and MarshalStringA. ReleaseHandle frees
 * them; it takes the address of a pointer slot and zeroes that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.VisualC;
using NationalInstruments.CVI;


internal partial class Module1
{
	/// <summary>
	/// Handle in the table for the AppDomain that assemblies load into; 0 means none is set, and
	/// CDotNetLoadAssembly then passes a null AppDomain to Reflector.
	/// </summary>
	internal static long appDomainHandle = 0L;

	/// <summary>
	/// Maps each issued handle to its object; every read and write locks this dictionary, so
	/// handles can be issued, looked up and discarded from different threads.
	/// </summary>
	private static readonly Dictionary<long, object> handles = new Dictionary<long, object>();

	/// <summary>
	/// Last handle issued; it is pre-incremented, so the first handle is 1, and a discarded
	/// handle's number is not handed out again by later registrations.
	/// </summary>
	private static long lastHandle = 0L;

	internal static object HandleToObject(long handle)
	{
		lock (Module1.handles)
		{
			// TryGetValue leaves result null for an unknown handle, including 0, so callers use
			// 'as' and a null check to reject both unknown handles and objects of the wrong type.
			Module1.handles.TryGetValue(handle, out object result);
			return result;
		}
	}

	/// <summary>
	/// Registers the reflector under a fresh handle on every call, so registering the same
	/// Reflector twice yields two handles, and each must be discarded separately.
	/// </summary>
	internal static long CDotNetTakeExternalObjectOwnershipInternal(Reflector reflector)
	{
		lock (Module1.handles)
		{
			Module1.handles[++Module1.lastHandle] = reflector;
			return Module1.lastHandle;
		}
	}

	internal static int CDotNetDiscardAssemblyHandleInternal(long handle)
	{
		lock (Module1.handles)
		{
			// Returns 0 when the handle was present and -6577 when it was unknown or already
			// removed, so a second discard of the same handle reports an error instead of
			// throwing.
			return Module1.handles.Remove(handle) ? 0 : -6577;
		}
	}

	/// <summary>
	/// Used by AllocateHandle to zero a fresh HGlobal block; the size argument is 64-bit.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memset(void* _Dst, int _Val, ulong _Size);

	internal static void UnloadAppDomain()
	{
		try
		{
			// The Reflector returned here is not kept; if its creation throws, OnUnloadAppDomain
			// is skipped and the empty catch swallows the exception, so unloading never throws to
			// the caller.
			Module1.GetReflector(true);
			Reflector.OnUnloadAppDomain();
		}
		catch (Exception)
		{
		}
	}

	internal unsafe static int CDotNetGetIdentifiersForRedefinition(sbyte* asmName, sbyte* asmPath, sbyte*** strings, long** numChildren, long* numStrings)
	{
		// Forwards to the 2 variant with the reserved argument set to 0.
		return Module1.CDotNetGetIdentifiersForRedefinition2(asmName, asmPath, strings, numChildren, numStrings, 0L);
	}

	internal unsafe static int CDotNetGenerateCode(sbyte* asmName, sbyte* asmPath, sbyte* targetPath, int addToProject, sbyte** oldIdentifiers, sbyte** newIdentifiers, ulong numIdentifiers, sbyte*** referencedAssemblies, sbyte*** referencedModules, long* count, sbyte** generatorMessage, sbyte** errorMessage)
	{
		// Forwards to CDotNetGenerateCode2 with both reserved arguments set to zero.
		return Module1.CDotNetGenerateCode2(asmName, asmPath, targetPath, addToProject, oldIdentifiers, newIdentifiers, numIdentifiers, 0L, 0UL, referencedAssemblies, referencedModules, count, generatorMessage, errorMessage);
	}

	internal unsafe static int CDotNetGetIdentifiersForRedefinition2(sbyte* asmName, sbyte* asmPath, sbyte*** strings, long** numChildren, long* numStrings, long reserved)
	{
		// All three out-pointers are required; if any is null, -6576 is returned before any output
		// is touched.
		if (strings == null || numChildren == null || numStrings == null)
		{
			return -6576;
		}
		*strings = null;
		*numChildren = null;
		*numStrings = 0L;
		string[][] types = null;
		// Reflector fills types with one string array per type; a negative status is returned
		// here, with the outputs left at their cleared values.
		int result = Reflector.CDotNetGetIdentifiers(new IntPtr((void*)asmName), new IntPtr((void*)asmPath), ref types);
		if (result < 0)
		{
			return result;
		}
		// Flattens the per-type arrays in order, so each type's strings form one contiguous run in
		// the output.
		string[] identifiers = types.SelectMany(type => type).ToArray();
		try
		{
			Module1.MarshalStringArrayA(strings, identifiers);
			// numChildren gets one zeroed 8-byte slot per identifier; only the slot at the start
			// of each type's run is written below, so the others stay 0.
			long* children = *numChildren = (long*)Module1.AllocateHandle((ulong)identifiers.Length * 8UL, true);
			foreach (string[] type in types)
			{
				*children = type.Length - 1;
				// For types [[A, A1, A2], [B]], the identifiers are A, A1, A2, B and numChildren
				// becomes 2, 0, 0, 0: the first slot of each run counts the strings after it, and
				// the pointer then skips the whole run.
				children += type.Length;
			}
			*numStrings = identifiers.Length;
			return 0;
		}
		catch (Exception)
		{
			// Frees each string already marshalled and then the array itself; slots not yet filled
			// are still zero, so ReleaseHandle skips them.
			Module1.ReleaseHandleArray(strings, (ulong)identifiers.Length);
			return -6595;
		}
	}

	/// <summary>
	/// addToProject is not acted on: there is no development environment to ask.
	/// </summary>
	internal unsafe static int CDotNetGenerateCode2(sbyte* asmName, sbyte* asmPath, sbyte* targetPath, int addToProject, sbyte** oldIdentifiers, sbyte** newIdentifiers, ulong numIdentifiers, long reserved, ulong reserved2, sbyte*** referencedAssemblies, sbyte*** referencedModules, long* count, sbyte** generatorMessage, sbyte** errorMessage)
	{
		// Only the reference outputs are required; generatorMessage and errorMessage may be null,
		// and a null one is not written.
		if (referencedAssemblies == null || referencedModules == null || count == null)
		{
			return -6576;
		}
		*referencedAssemblies = null;
		*referencedModules = null;
		*count = 0L;
		// Identifier names are copied into managed strings before the call; a null entry becomes a
		// null string, because PtrToStringAnsi returns null for a null pointer.
		string[] oldNames = new string[numIdentifiers], newNames = new string[numIdentifiers], references = null, modules = null;
		for (ulong i = 0UL; i < numIdentifiers; i++)
		{
			oldNames[i] = Module1.MarshalStringA(oldIdentifiers[i]);
			newNames[i] = Module1.MarshalStringA(newIdentifiers[i]);
		}
		string message = null;
		// The one message string is routed below by status: it goes to generatorMessage on success
		// and to errorMessage on failure, and the other output gets null.
		int result = Reflector.CDotNetGenerateCode(new IntPtr((void*)asmName), new IntPtr((void*)asmPath), Module1.MarshalStringA(targetPath), oldNames, newNames, ref references, ref modules, ref message);
		try
		{
			// Reference arrays are marshalled only on success; *count is set after both, so an
			// exception while marshalling leaves it 0.
			if (result >= 0)
			{
				Module1.MarshalStringArrayA(referencedAssemblies, references);
				Module1.MarshalStringArrayA(referencedModules, modules);
				*count = references.Length;
			}
			if (generatorMessage != null)
			{
				*generatorMessage = result < 0 ? null : Module1.MarshalStringA(message);
			}
			if (errorMessage != null)
			{
				*errorMessage = result < 0 ? Module1.MarshalStringA(message) : null;
			}
			return result;
		}
		catch (Exception)
		{
			// Frees whatever string arrays were allocated, taking the element count for both from
			// references; ReleaseHandleArray does nothing when the array pointer is still null.
			Module1.ReleaseHandleArray(referencedAssemblies, (ulong)(references?.Length ?? 0));
			Module1.ReleaseHandleArray(referencedModules, (ulong)(references?.Length ?? 0));
			*count = 0L;
			return -6595;
		}
	}

	/// <summary>
	/// Fills *cStrArrayPtr in place, so that ReleaseHandleArray frees what was allocated when a
	/// string fails.
	/// </summary>
	internal unsafe static void MarshalStringArrayA(sbyte*** cStrArrayPtr, string[] strs)
	{
		*cStrArrayPtr = (sbyte**)Module1.AllocateHandle((ulong)strs.Length * 8UL, true);
		// Slots are 8 bytes each and zeroed by AllocateHandle, so an exception at index i leaves
		// slot i and every later slot null. An empty strs gives size 0, and *cStrArrayPtr becomes
		// null.
		for (int i = 0; i < strs.Length; i++)
		{
			(*cStrArrayPtr)[i] = Module1.MarshalStringA(strs[i]);
		}
	}

	internal unsafe static int CDotNetRegisterAssemblyPath(sbyte* name, sbyte* path)
	{
		return Reflector.CDotNetRegisterAssemblyPath(new IntPtr((void*)name), new IntPtr((void*)path));
	}

	internal unsafe static int CDotNetLoadAssembly(sbyte* name, long* assembly)
	{
		AppDomain appDomain;
		int result;
		// *assembly is cleared first, so it stays 0 on every failure path after the null check.
		if (assembly == null)
		{
			result = -6576;
		}
		else
		{
			*assembly = 0L;
			// A zero appDomainHandle selects a null AppDomain; a nonzero one must still resolve to
			// an AppDomain in the table, or -6599 is returned without loading.
			appDomain = ((Module1.appDomainHandle == 0L) ? null : (Module1.HandleToObject(Module1.appDomainHandle) as AppDomain));
			if (Module1.appDomainHandle != 0L && appDomain == null)
			{
				result = -6599;
			}
			else
			{
				Reflector reflector = null;
				int num = Reflector.CDotNetLoadAssembly(appDomain, new IntPtr((void*)name), IntPtr.Zero, ref reflector);
				// A non-negative status with no Reflector is still returned as is, and *assembly
				// stays 0.
				if (num >= 0 && reflector != null)
				{
					*assembly = Module1.CDotNetTakeExternalObjectOwnershipInternal(reflector);
				}
				result = num;
			}
		}
		return result;
	}

	internal unsafe static int CDotNetRegisterLicense(long assembly, sbyte* typeName, sbyte* licenseKey)
	{
		Reflector reflector;
		int result;
		// An unknown assembly handle, or one that maps to something other than a Reflector,
		// returns -6577.
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6577;
		}
		else
		{
			result = reflector.CDotNetRegisterLicense(new IntPtr((void*)typeName), new IntPtr((void*)licenseKey));
		}
		return result;
	}

	internal unsafe static int CDotNetCreateInstance(long assembly, sbyte* name, void* instance, ulong numParameters, uint* parameterTypes, void** parameters, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6577;
		}
		else
		{
			result = reflector.CDotNetCreateInstance(new IntPtr((void*)name), new IntPtr(instance), numParameters, new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetInvokeMember(long assembly, sbyte* typeName, void* instance, int invokeKind, sbyte* name, ulong numParameters, uint* parameterTypes, void** parameters, uint returnType, void* returnValue, void** exception)
	{
		Reflector reflector;
		int result;
		// A handle that doesn't resolve to a Reflector returns -6595 here and in the other invoke
		// methods and CDotNetGetCOMObjectHandle, while the create and type-name methods return
		// -6577.
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetInvokeMember(new IntPtr((void*)typeName), new IntPtr(instance), invokeKind, new IntPtr((void*)name), numParameters, new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), returnType, new IntPtr(returnValue), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetInvokeStaticMember(long assembly, sbyte* typeName, int invokeKind, sbyte* name, ulong numParameters, uint* parameterTypes, void** parameters, uint returnType, void* returnValue, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetInvokeStaticMember(new IntPtr((void*)typeName), invokeKind, new IntPtr((void*)name), numParameters, new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), returnType, new IntPtr(returnValue), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetCreateGenericInstance(long assembly, sbyte* name, ulong numGenericTypes, sbyte** genericTypes, void* instance, ulong numParameters, sbyte** parameterTypeNames, uint* parameterTypes, void** parameters, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6577;
		}
		else
		{
			result = reflector.CDotNetCreateGenericInstance(new IntPtr((void*)name), numGenericTypes, new IntPtr((void*)genericTypes), new IntPtr(instance), numParameters, new IntPtr((void*)parameterTypeNames), new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetInvokeGenericMember(long assembly, sbyte* typeName, void* instance, int invokeKind, sbyte* name, ulong numMemberGenericTypes, sbyte** memberGenericTypes, ulong numParameters, sbyte** parameterTypeNames, uint* parameterTypes, void** parameters, uint* returnType, void* returnValue, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetInvokeGenericMember(new IntPtr((void*)typeName), new IntPtr(instance), invokeKind, new IntPtr((void*)name), numMemberGenericTypes, new IntPtr((void*)memberGenericTypes), numParameters, new IntPtr((void*)parameterTypeNames), new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), new IntPtr((void*)returnType), new IntPtr(returnValue), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetInvokeGenericStaticMember(long assembly, sbyte* typeName, ulong numGenericTypes, sbyte** genericTypes, int invokeKind, sbyte* name, ulong numMemberGenericTypes, sbyte** memberGenericTypes, ulong numParameters, sbyte** parameterTypeNames, uint* parameterTypes, void** parameters, uint* returnType, void* returnValue, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetInvokeGenericStaticMember(new IntPtr((void*)typeName), numGenericTypes, new IntPtr((void*)genericTypes), invokeKind, new IntPtr((void*)name), numMemberGenericTypes, new IntPtr((void*)memberGenericTypes), numParameters, new IntPtr((void*)parameterTypeNames), new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), new IntPtr((void*)returnType), new IntPtr(returnValue), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetInvokeGenericInterfaceMember(long assembly, sbyte* typeName, ulong numGenericTypes, sbyte** genericTypes, void* instance, int invokeKind, sbyte* name, ulong numMemberGenericTypes, sbyte** memberGenericTypes, ulong numParameters, sbyte** parameterTypeNames, uint* parameterTypes, void** parameters, uint* returnType, void* returnValue, void** exception)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetInvokeGenericInterfaceMember(new IntPtr((void*)typeName), numGenericTypes, new IntPtr((void*)genericTypes), new IntPtr(instance), invokeKind, new IntPtr((void*)name), numMemberGenericTypes, new IntPtr((void*)memberGenericTypes), numParameters, new IntPtr((void*)parameterTypeNames), new IntPtr((void*)parameterTypes), new IntPtr((void*)parameters), new IntPtr((void*)returnType), new IntPtr(returnValue), new IntPtr((void*)exception));
		}
		return result;
	}

	internal unsafe static int CDotNetCreateArray(uint elementType, ulong numDimensions, long* lowerBounds, long* lengths, void* elements, void** array)
	{
		return Reflector.CDotNetCreateArray(elementType, numDimensions, new IntPtr((void*)lowerBounds), new IntPtr((void*)lengths), new IntPtr(elements), new IntPtr((void*)array));
	}

	internal unsafe static int CDotNetCreateTypedArray(long elementTypeAssembly, sbyte* elementTypeName, ulong numDimensions, long* lowerBounds, long* lengths, void* elements, void** array)
	{
		// An unregistered handle gives a null Reflector, which is passed on to CreateTypedArray2
		// and not rejected here.
		Reflector reflector = Module1.HandleToObject(elementTypeAssembly) as Reflector;
		return Reflector.CDotNetCreateTypedArray2(reflector, new IntPtr((void*)elementTypeName), numDimensions, new IntPtr((void*)lowerBounds), new IntPtr((void*)lengths), new IntPtr(elements), new IntPtr((void*)array));
	}

	internal unsafe static int CDotNetGetArrayElementType(void* array, uint* elementType, long* assembly, sbyte** elementTypeName)
	{
		Reflector reflector = null;
		int num = 0;
		// *assembly is optional; when given, it is cleared first and receives a new handle only if
		// the call succeeds and reports a Reflector. The caller then owns that handle and must
		// discard it.
		if (assembly != null)
		{
			*assembly = 0L;
		}
		num = Reflector.CDotNetGetArrayElementType(new IntPtr(array), new IntPtr((void*)elementType), ref reflector, new IntPtr((void*)elementTypeName));
		if (num >= 0 && assembly != null && reflector != null)
		{
			*assembly = Module1.CDotNetTakeExternalObjectOwnershipInternal(reflector);
		}
		return num;
	}

	internal unsafe static int CDotNetGetArrayNumDimensions(void* array, long* numDimensions)
	{
		return Reflector.CDotNetGetArrayRank(new IntPtr(array), new IntPtr((void*)numDimensions));
	}

	internal unsafe static int CDotNetGetArrayLowerBound(void* array, ulong dimension, long* lowerBound)
	{
		return Reflector.CDotNetGetArrayLowerBound(new IntPtr(array), dimension, new IntPtr((void*)lowerBound));
	}

	internal unsafe static int CDotNetGetArrayLength(void* array, ulong dimension, long* length)
	{
		int result;
		// Dimensions above int.MaxValue are rejected with -6563 before reaching Reflector;
		// CDotNetGetArrayLowerBound makes no such check.
		if (dimension > int.MaxValue)
		{
			result = -6563;
		}
		else
		{
			result = Reflector.CDotNetGetArrayLength(new IntPtr(array), dimension, new IntPtr((void*)length));
		}
		return result;
	}

	internal unsafe static int CDotNetGetArrayElements(void* array, uint elementType, long* numElements, void* elements)
	{
		return Reflector.CDotNetGetArrayElements(new IntPtr(array), elementType, new IntPtr((void*)numElements), new IntPtr(elements));
	}

	internal unsafe static int CDotNetSetArrayElements(void* array, uint elementType, ulong numElements, void* elements)
	{
		return Reflector.CDotNetSetArrayElements(new IntPtr(array), elementType, numElements, new IntPtr(elements));
	}

	internal unsafe static int CDotNetGetArrayElement(void* array, uint elementType, ulong numDimensions, long* indices, void* element)
	{
		return Reflector.CDotNetGetArrayElement(new IntPtr(array), elementType, numDimensions, new IntPtr((void*)indices), new IntPtr(element));
	}

	internal unsafe static int CDotNetSetArrayElement(void* array, uint elementType, ulong numDimensions, long* indices, void* element)
	{
		return Reflector.CDotNetSetArrayElement(new IntPtr(array), elementType, numDimensions, new IntPtr((void*)indices), new IntPtr(element));
	}

	internal unsafe static int CDotNetConvertValueToHandle(void* value, uint typeId, void** handle)
	{
		return Reflector.CDotNetConvertValueToHandle(new IntPtr(value), typeId, new IntPtr((void*)handle));
	}

	internal unsafe static int CDotNetConvertHandleToValue(void* handle, uint typeId, void* value)
	{
		return Reflector.CDotNetConvertHandleToValue(new IntPtr(handle), typeId, new IntPtr(value));
	}

	internal unsafe static int CDotNetGetCOMObjectHandle(long comInteropAssembly, sbyte* typeName, IUnknown* interfacePtr, void* handle)
	{
		Reflector reflector;
		int result;
		// The interop assembly handle must resolve to a registered Reflector; otherwise the COM
		// pointer is not examined.
		if ((reflector = (Module1.HandleToObject(comInteropAssembly) as Reflector)) == null)
		{
			result = -6595;
		}
		else
		{
			result = reflector.CDotNetGetCOMObjectHandle(new IntPtr((void*)typeName), new IntPtr((void*)interfacePtr), new IntPtr(handle));
		}
		return result;
	}

	internal unsafe static int CDotNetGetCOMInterface(void* handle, IUnknown** interfacePtr)
	{
		return Reflector.CDotNetGetCOMInterface(new IntPtr(handle), new IntPtr((void*)interfacePtr));
	}

	internal unsafe static int CDotNetGetEnumType(void* handle, uint* typeId)
	{
		return Reflector.CDotNetGetEnumType(new IntPtr(handle), new IntPtr((void*)typeId));
	}

	internal unsafe static int CDotNetGetEnumValue(void* handle, void* value)
	{
		return Reflector.CDotNetGetEnumValue(new IntPtr(handle), new IntPtr(value));
	}

	internal unsafe static int CDotNetGetTypeFromName(long typeAssembly, sbyte* typeName, uint* typeId, void** type)
	{
		Reflector reflector;
		int result;
		// An unknown handle, including 0, is not an error here: the lookup falls back to the
		// static CDotNetGetTypeFromName2, which takes no assembly.
		if ((reflector = (Module1.HandleToObject(typeAssembly) as Reflector)) == null)
		{
			result = Reflector.CDotNetGetTypeFromName2(new IntPtr((void*)typeName), new IntPtr((void*)typeId), new IntPtr((void*)type));
		}
		else
		{
			result = reflector.CDotNetGetTypeFromName(new IntPtr((void*)typeName), new IntPtr((void*)typeId), new IntPtr((void*)type));
		}
		return result;
	}

	internal unsafe static int CDotNetGetNumberOfGenericTypeParameters(void* instance, sbyte* typeName, long* numGenericParameters)
	{
		return Reflector.CDotNetGetNumberOfGenericTypeParameters(new IntPtr(instance), new IntPtr((void*)typeName), new IntPtr((void*)numGenericParameters));
	}

	internal unsafe static int CDotNetGetGenericTypeParameter(void* instance, sbyte* typeName, ulong index, sbyte** parameter)
	{
		return Reflector.CDotNetGetGenericTypeParameter(new IntPtr(instance), new IntPtr((void*)typeName), index, new IntPtr((void*)parameter));
	}

	internal unsafe static int CDotNetGetEnumTypeFromName(long typeAssembly, sbyte* typeName, uint* typeId)
	{
		Reflector reflector;
		int result;
		// Same fallback as CDotNetGetTypeFromName: an unresolved handle uses the static variant.
		if ((reflector = (Module1.HandleToObject(typeAssembly) as Reflector)) == null)
		{
			result = Reflector.CDotNetGetEnumTypeFromName2(new IntPtr((void*)typeName), new IntPtr((void*)typeId));
		}
		else
		{
			result = reflector.CDotNetGetEnumTypeFromName(new IntPtr((void*)typeName), new IntPtr((void*)typeId));
		}
		return result;
	}

	internal unsafe static int CDotNetGetExceptionInfo(void* exception, void** innerException, sbyte** message, sbyte** source, sbyte** stackTrace, sbyte** targetSite, sbyte** helpLink)
	{
		return Reflector.CDotNetGetExceptionInfo(new IntPtr(exception), new IntPtr((void*)innerException), new IntPtr((void*)message), new IntPtr((void*)source), new IntPtr((void*)stackTrace), new IntPtr((void*)targetSite), new IntPtr((void*)helpLink));
	}

	internal unsafe static int CDotNetObjectEquals(void* object1, void* object2, int* equals, void** exception)
	{
		return Reflector.CDotNetObjectEquals(new IntPtr(object1), new IntPtr(object2), new IntPtr((void*)equals), new IntPtr((void*)exception));
	}

	internal unsafe static int CDotNetObjectGetHashCode(void* @object, int* hashCode, void** exception)
	{
		return Reflector.CDotNetObjectGetHashCode(new IntPtr(@object), new IntPtr((void*)hashCode), new IntPtr((void*)exception));
	}

	internal unsafe static int CDotNetObjectGetType(void* @object, sbyte** typeName, long* assembly, void** type, void** exception)
	{
		Reflector reflector = null;
		int num = 0;
		// As in CDotNetGetArrayElementType, *assembly is optional, cleared first, and set to a
		// newly registered handle only when the call succeeds with a Reflector.
		if (assembly != null)
		{
			*assembly = 0L;
		}
		num = Reflector.CDotNetObjectGetType(new IntPtr(@object), new IntPtr((void*)typeName), ref reflector, new IntPtr((void*)type), new IntPtr((void*)exception));
		if (num >= 0 && assembly != null && reflector != null)
		{
			*assembly = Module1.CDotNetTakeExternalObjectOwnershipInternal(reflector);
		}
		return num;
	}

	internal unsafe static int CDotNetObjectToString(void* @object, sbyte** objectString, void** exception)
	{
		return Reflector.CDotNetObjectToString(new IntPtr(@object), new IntPtr((void*)objectString), new IntPtr((void*)exception));
	}

	internal unsafe static int CDotNetMakeQualifiedTypeName(long assembly, sbyte* typeName, sbyte* qualifier, sbyte** qualifiedTypeName)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6577;
		}
		else
		{
			result = reflector.CDotNetMakeQualifiedTypeName(new IntPtr((void*)typeName), new IntPtr((void*)qualifier), new IntPtr((void*)qualifiedTypeName));
		}
		return result;
	}

	internal unsafe static int CDotNetMakeClosedGenericTypeName(long assembly, sbyte* typeName, ulong numTypeArguments, sbyte** typeArguments, sbyte** closedTypeName)
	{
		Reflector reflector;
		int result;
		if ((reflector = (Module1.HandleToObject(assembly) as Reflector)) == null)
		{
			result = -6577;
		}
		else
		{
			result = reflector.CDotNetMakeClosedGenericTypeName(new IntPtr((void*)typeName), numTypeArguments, new IntPtr((void*)typeArguments), new IntPtr((void*)closedTypeName));
		}
		return result;
	}

	internal unsafe static int CDotNetDiscardHandle(void* handle)
	{
		int result;
		try
		{
			// Exceptions thrown while discarding become -6595, so none reach the native caller.
			result = Reflector.CDotNetDiscardHandle(new IntPtr(handle));
		}
		catch (Exception)
		{
			result = -6595;
		}
		return result;
	}

	internal static int CDotNetDiscardAssemblyHandle(long assemblyHandle)
	{
		// Assembly handles live in this class's table, so discarding one only removes its entry;
		// an unknown handle returns -6577.
		return Module1.CDotNetDiscardAssemblyHandleInternal(assemblyHandle);
	}

	internal unsafe static void* CDotNetAllocateMemory(ulong size)
	{
		return Reflector.CDotNetAllocateMemory(size).ToPointer();
	}

	internal unsafe static void CDotNetFreeMemory(void* ptr)
	{
		Reflector.CDotNetFreeMemory(new IntPtr(ptr));
	}

	internal static Reflector GetReflector(bool throwException)
	{
		Reflector result;
		try
		{
			// When appDomainHandle is 0 or doesn't resolve to an AppDomain, CreateReflector
			// receives null.
			result = Reflector.CreateReflector(Module1.HandleToObject(Module1.appDomainHandle) as AppDomain);
		}
		catch (Exception)
		{
			// With throwException false, a creation failure becomes a null return.
			if (throwException)
			{
				throw;
			}
			result = null;
		}
		return result;
	}

	internal unsafe static sbyte* MarshalStringA(string str)
	{
		sbyte* result;
		// A null string maps to a null pointer; otherwise the ANSI copy is on the HGlobal heap,
		// and ReleaseHandle frees it with Marshal.FreeHGlobal.
		if (str == null)
		{
			result = null;
		}
		else
		{
			result = (sbyte*)Marshal.StringToHGlobalAnsi(str).ToPointer();
		}
		return result;
	}

	internal unsafe static string MarshalStringA(sbyte* cStr)
	{
		// PtrToStringAnsi returns null for a null pointer, so a null C string comes back as a null
		// string.
		return Marshal.PtrToStringAnsi(new IntPtr((void*)cStr));
	}

	internal unsafe static void ReleaseHandleArray(sbyte*** cStrArrayPtr, ulong numElements)
	{
		// cStrArrayPtr is the address of the array pointer, and a null array makes the call a
		// no-op. Each element slot's address goes to ReleaseHandle, which frees the string and
		// zeroes the slot; the array is then freed and *cStrArrayPtr zeroed.
		if (*cStrArrayPtr != null)
		{
			for (ulong num = 0UL; num < numElements; num++)
			{
				Module1.ReleaseHandle((void*)(*cStrArrayPtr + num));
			}
			Module1.ReleaseHandle((void*)cStrArrayPtr);
		}
	}

	internal unsafe static void ReleaseHandleArray(void* arrayPtr)
	{
		// As with ReleaseHandle, arrayPtr is the address of the array pointer; only the block
		// itself is freed, not any strings its slots point to.
		Module1.ReleaseHandle(arrayPtr);
	}

	internal unsafe static void* AllocateHandle(ulong size, bool zeroOut)
	{
		void* result;
		// size is unsigned, so this is only the zero case; a zero-byte request returns null and
		// allocates no block.
		if (size <= 0UL)
		{
			result = null;
		}
		else
		{
			void* ptr = Marshal.AllocHGlobal(new IntPtr((long)size)).ToPointer();
			// Zeroing lets later cleanup tell filled pointer slots from unfilled ones.
			if (zeroOut)
			{
				Module1.memset(ptr, 0, size);
			}
			result = ptr;
		}
		return result;
	}

	internal unsafe static void ReleaseHandle(void* ptrPtr)
	{
		if (ptrPtr == null)
		{
			return;
		}
		// ptrPtr is the address of a pointer slot, read as 64 bits; a null address is ignored. A
		// nonzero slot is freed and then zeroed, so releasing the same slot twice does nothing the
		// second time.
		void** ptr = (void**)ptrPtr;
		if (*(long*)ptr != 0L)
		{
			Marshal.FreeHGlobal(new IntPtr(*(long*)ptr));
			*(long*)ptr = 0L;
		}
	}
}

/// <summary>
/// The native COM interface, passed by pointer.
/// </summary>
internal struct IUnknown
{
}
