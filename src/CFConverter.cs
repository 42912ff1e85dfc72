/*
 * Converts Core Foundation property-list data into managed objects. Input arrives as a string,
 * which is UTF-8 encoded, as a byte array or as a local file. Each input is copied into a mutable
 * CFData and parsed with CFPropertyListCreateFromXMLData. ManagedTypeFromCFType then walks the
 * result by CF type ID, recursing through dictionaries and arrays to produce Dictionary<object,
 * object>, object[], numbers as long or double, string and byte[]. The top-level objects created
 * here are released after conversion, while nested values read through Get calls are borrowed and
 * never released.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;



namespace Com.Apple.iPCU.ManagedMobileDevice
{
#region class CFConverter
	
	public partial class CFConverter
	{
	
		public static object ManagedDictionaryFromString( string inString )
		{
			// A null string returns null without parsing, but an empty string is still encoded and
			// parsed.
			if( inString == null)
				return null;	
			
			return ManagedDictionaryFromBytes( Encoding.UTF8.GetBytes( inString ) );
		}

		public static unsafe object ManagedDictionaryFromBytes( byte [] inBytes )
		{
			void * cf;
			// The byte array is pinned only while its bytes are appended, so the native call gets
			// a stable pointer.
			__CFData * data = Module1.CFDataCreateMutable( 0, inBytes.Length );

			fixed( byte * bytes = inBytes )
				Module1.CFDataAppendBytes( data, bytes, inBytes.Length );

			// There is no error string, so a parse failure shows up only as a null cf, which
			// converts to null.
			cf = Module1.CFPropertyListCreateFromXMLData( 0, data, 0u, 0 );
			Module1.CFRelease( data );

			object ret = ManagedTypeFromCFType( cf );
			// The result is released only when parsing succeeded, and only after every value has
			// been copied into managed objects.
			if( cf != null )
				Module1.CFRelease( cf );

			return ret;
		}
	
		public static unsafe object ManagedDictionaryFromURI( Uri inUri )
		{
			int numberOfBytesRead = 0;
			int blockSize = 0;
			FileStream fs = null;
			byte * buf;
			byte[] rawBytes = null;
			void * cf;

			FileInfo file = new FileInfo( inUri.LocalPath );
			if( file.Exists == false )
				return null;

			fs = new FileStream( file.FullName, FileMode.Open, FileAccess.Read );
			__CFData * data = Module1.CFDataCreateMutable( 0, (int)fs.Length );
			// The file is read in 4096-byte blocks through a native buffer. For example, a
			// 10,000-byte file appends 4096, 4096 and 1808 bytes, then a read of 0 ends the loop.
			blockSize = 1024 * 4;
			rawBytes = new byte[blockSize];

			buf = (byte*)Module1.@new( (uint)blockSize );

			numberOfBytesRead = 0;
			for (;;)
			{
			    numberOfBytesRead = fs.Read( rawBytes, 0, blockSize );
				if( numberOfBytesRead <= 0 )
					break;

				Marshal.Copy(rawBytes, 0, (IntPtr)buf, numberOfBytesRead );		    
				Module1.CFDataAppendBytes( data, buf, numberOfBytesRead );
			}

			fs.Close();
			// buf came from Module1.@new, so it is released with the matching Module1.delete.
			Module1.delete( buf );
			
			cf = Module1.CFPropertyListCreateFromXMLData( 
								/*inAllocator*/ 0,
								/*inXMLData*/ data,
								/*inOption*/ 0u,
								/*outErrorString*/ 0 );
			
			Module1.CFRelease( data );

			object ret = ManagedTypeFromCFType( cf );
			if( cf != null )
				Module1.CFRelease( cf );

			return ret;
		}
		
		public static unsafe object ManagedArrayFromCFArray( __CFArray * sourceArray )
		{
			int i = 0;
			int count = 0;
			object [] mgdArray = null;
			

			if( sourceArray == null )
				return null;
			
			count = Module1.CFArrayGetCount( sourceArray );
			// An empty array returns null rather than an empty object[], unlike dictionaries,
			// which return an empty Dictionary.
			if( count ==  0 )
				return null;
			
			if( count < 1 )
				return null;

			mgdArray = new object [count];

			void ** array = (void**)Module1.malloc( (uint)(count * sizeof( void * )) );

			CFRange range = Module1.CFRangeMake( 0, count );
			Module1.CFArrayGetValues( sourceArray, range, array );


	     void * t;
	     for ( i = 0; i < count; i++ )
	      {
	        t = array[i];
			// Elements are borrowed from the array, so they are converted recursively but never
			// released.
			mgdArray[i] = ManagedTypeFromCFType( t );
	      }

			Module1.free( array );

			return mgdArray;
		}

		public static unsafe object ManagedDictionaryFromCFDictionary( __CFDictionary * sourceDict )
		{
			int i = 0;
			int count = 0;
			Dictionary<   object, object   > managedDictionary = null;
			
			if( sourceDict == null )
				return null;
			
			managedDictionary = new Dictionary<object, object>();
			
			count = Module1.CFDictionaryGetCount( sourceDict );
			
			if( count ==  0 )
				return managedDictionary;
			
			if( count < 1 )
				return managedDictionary;


			void** keys;
			void** values;
			keys = ( void** )Module1.malloc( (uint)( count * sizeof( void * ) ) );
			values = ( void** )Module1.malloc( (uint)( count * sizeof( void * ) ) );

			// keys[i] and values[i] belong together by index.
			Module1.CFDictionaryGetKeysAndValues(sourceDict, keys, values);

	     void * k;
	     void * v;
	     
	     for( i = 0; i < count; i++ )
	      {
	        k = keys[i];
	        v = values[i];
	        
	        // Add throws when two keys convert to equal managed values, and also when a key
	        // converts to null, for example a key of an unhandled CF type.
	        managedDictionary.Add( ManagedTypeFromCFType( k ), ManagedTypeFromCFType( v ));
	      }

			Module1.free( keys );
			Module1.free( values );	

			return managedDictionary;
		}

		public static unsafe object ManagedTypeFromCFType( void * cf )
		{
			long integer = 0;
			double real = 0;

			if( cf == null )
				return null;

			int type = Module1.CFGetTypeID( cf );
			if( type == Module1.CFDictionaryGetTypeID() )
				return ManagedDictionaryFromCFDictionary( (__CFDictionary *)cf );
			if( type == Module1.CFArrayGetTypeID() )
				return ManagedArrayFromCFArray( (__CFArray *)cf );
			if( type == Module1.CFBooleanGetTypeID() )
				return Module1.CFBooleanGetValue( cf );
			if( type == Module1.CFNumberGetTypeID() )
			{
				// A number is first read as a 64-bit integer. If that conversion is not exact, it
				// is read again as a double.
				if( Module1.CFNumberGetValue( cf, 4, &integer ) )
					return integer;
				Module1.CFNumberGetValue( cf, 6, &real );
				return real;
			}
			if( type == Module1.CFStringGetTypeID() )
			{
				// Length counts UTF-16 units, so chars matches the characters copied.
				int length = Module1.CFStringGetLength( cf );
				char [] chars = new char [length];
				fixed( char * buf = chars )
					Module1.CFStringGetCharacters( cf, Module1.CFRangeMake( 0, length ), buf );
				return new string( chars );
			}
			if( type == Module1.CFDataGetTypeID() )
			{
				int length = Module1.CFDataGetLength( cf );
				byte [] bytes = new byte [length];
				fixed( byte * buf = bytes )
					Module1.CFDataGetBytes( cf, Module1.CFRangeMake( 0, length ), buf );
				return bytes;
			}
			// Any other CF type, such as a date, becomes null.
			return null;
		}

	}

#endregion

}
