using System.Runtime.InteropServices;

namespace AlneRio.Reflector
{
	// The other half of SymbolReader: the symbol binders that the framework's diasymreader registers
	// and the metadata importer interface that they take. The importer is handed on and never called.
	public partial class SymbolReader
	{
		[ComImport]
		[Guid("AA544D41-28CB-11d3-BD22-0000F80849BD")]
		private class CorSymBinder
		{
		}

		[ComImport]
		[Guid("0A29FF9E-7F9C-4437-8B11-F424491E3931")]
		private class CorSymBinder2
		{
		}

		[ComImport]
		[Guid("7DAC8207-D3AE-4c75-9B67-92801A497D44")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IMetaDataImport
		{
		}
	}
}
