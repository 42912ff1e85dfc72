/*
 * Tests CFConverter on XML plist text and files: values map to strings, longs, doubles, bools and
 * byte arrays, an empty array to null, and malformed text or a missing file to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Com.Apple.iPCU.ManagedMobileDevice;
using Xunit;

public class CFConverterTests
{
	[Fact]
	public void ReadsText()
	{
		var plist = (Dictionary<object, object>)CFConverter.ManagedDictionaryFromString( "<plist><dict><key>a</key><array><string>é</string><integer>1</integer><real>1.5</real><true/><data>AQ==</data><array/></array></dict></plist>" );
		Assert.Equal( new object[] { "é", 1L, 1.5, true, new byte[] { 1 }, null }, plist["a"] );
		Assert.Null( CFConverter.ManagedDictionaryFromString( "<plist>" ) );
	}

	[Fact]
	public void ReadsFile()
	{
		string path = Path.GetTempFileName();
		File.WriteAllText( path, "<plist><string>x</string></plist>" );
		// A root that is not a dictionary comes back as its own value.
		Assert.Equal( "x", CFConverter.ManagedDictionaryFromURI( new Uri( path ) ) );
		File.Delete( path );
		Assert.Null( CFConverter.ManagedDictionaryFromURI( new Uri( path ) ) );
	}
}
