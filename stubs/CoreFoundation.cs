// Stand-in for CoreFoundation and the C runtime.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Com.Apple.iPCU.ManagedMobileDevice;

public struct __CFData {}
public struct __CFArray {}
public struct __CFDictionary {}
public struct CFRange { public int location, length; }

public static unsafe class Module1
{
	static object Get(void* cf) => GCHandle.FromIntPtr((nint)cf).Target;
	static XElement El(void* cf) => (XElement)Get(cf);
	static void* Put(object o) => (void*)GCHandle.ToIntPtr(GCHandle.Alloc(o));

	public static void* malloc(uint size) => NativeMemory.Alloc(size);
	public static void free(void* p) => NativeMemory.Free(p);
	public static void* @new(uint size) => malloc(size);
	public static void delete(void* p) => free(p);
	public static CFRange CFRangeMake(int location, int length) => new() { location = location, length = length };

	/// <summary>
	/// The allocator and capacity are ignored and the stream grows without limit, whereas
	/// CoreFoundation treats a nonzero capacity as the most bytes the data may hold.
	/// </summary>
	public static __CFData* CFDataCreateMutable(int allocator, int capacity) => (__CFData*)Put(new MemoryStream());
	public static void CFDataAppendBytes(__CFData* data, byte* bytes, int length) => ((MemoryStream)Get(data)).Write(new(bytes, length));

	public static void* CFPropertyListCreateFromXMLData(int allocator, __CFData* data, uint option, int errorString)
	{
		try
		{
			XElement[] e = XDocument.Load(new MemoryStream(((MemoryStream)Get(data)).ToArray()), LoadOptions.PreserveWhitespace).Elements("plist").Elements().ToArray();
			return e.Length == 1 ? Put(e[0]) : null;
		}
		catch (System.Xml.XmlException) { return null; }
	}

	/// <summary>
	/// Frees the handle at once with no retain count, whereas CoreFoundation's CFRelease decrements
	/// the count and frees the object only when it reaches zero.
	/// </summary>
	public static void CFRelease(void* cf) => GCHandle.FromIntPtr((nint)cf).Free();
	public static int CFGetTypeID(void* cf) => El(cf).Name.LocalName switch { "dict" => 1, "array" => 2, "string" or "key" => 3, "integer" or "real" => 4, "true" or "false" => 5, "data" => 6, _ => 0 };
	public static int CFDictionaryGetTypeID() => 1;
	public static int CFArrayGetTypeID() => 2;
	public static int CFStringGetTypeID() => 3;
	public static int CFNumberGetTypeID() => 4;
	public static int CFBooleanGetTypeID() => 5;
	public static int CFDataGetTypeID() => 6;
	public static int CFArrayGetCount(__CFArray* array) => El(array).Elements().Count();
	public static void CFArrayGetValues(__CFArray* array, CFRange range, void** values)
	{
		int i = 0;
		foreach (XElement e in El(array).Elements().Skip(range.location).Take(range.length))
			values[i++] = Put(e);
	}

	public static int CFDictionaryGetCount(__CFDictionary* dict) => El(dict).Elements().Count() / 2;
	public static void CFDictionaryGetKeysAndValues(__CFDictionary* dict, void** keys, void** values)
	{
		XElement[] e = El(dict).Elements().ToArray();
		for (int i = 0; i < e.Length / 2; i++)
		{
			keys[i] = Put(e[2 * i]);
			values[i] = Put(e[2 * i + 1]);
		}
	}

	public static int CFStringGetLength(void* str) => El(str).Value.Length;
	public static void CFStringGetCharacters(void* str, CFRange range, char* buffer) => El(str).Value.AsSpan(range.location, range.length).CopyTo(new(buffer, range.length));
	public static bool CFNumberGetValue(void* number, int type, void* value) => type == 4
		? long.TryParse(El(number).Value, out *(long*)value)
		: double.TryParse(El(number).Value, System.Globalization.CultureInfo.InvariantCulture, out *(double*)value);
	public static bool CFBooleanGetValue(void* boolean) => El(boolean).Name == "true";
	public static int CFDataGetLength(void* data) => Convert.FromBase64String(El(data).Value).Length;
	public static void CFDataGetBytes(void* data, CFRange range, byte* buffer) => Convert.FromBase64String(El(data).Value).AsSpan(range.location, range.length).CopyTo(new(buffer, range.length));
}
