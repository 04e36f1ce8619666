/*
 * Turns a method's metadata token into source positions read from its PDB through the unmanaged
 * symbol-reader COM interfaces. GetSequencePoints binds a reader with the newer binder and falls
 * back to the older one on one specific COM error. It then vets the returned HRESULT, fetches the
 * method by token and passes its root scope to ReadSequencePoints. ReadSequencePoints copies each
 * sequence point's line, column and document URL, the URL read through GetURL, into managed
 * SequencePoint objects. Binders, reader, method, scope and document objects are released
 * explicitly once read. The result is null when no reader, method or root scope is obtained.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;

namespace AlneRio.Reflector
{
	/// <summary>
	/// Holds the start position of one sequence point. End line and column are read from the PDB
	/// but not kept.
	/// </summary>
	public class SequencePoint
	{
		public string File;

		public int Line;

		public int Column;
	}
	
	// Based on CorSym.h.
	
	public partial class SymbolReader
	{
		/// <summary>
		/// PreserveSig returns the HRESULT as an int instead of throwing, so GetSequencePoints can
		/// inspect the binder's result codes itself.
		/// </summary>
		[ComImport]
		[Guid("AA544D42-28CB-11d3-BD22-0000F80849BD")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder
		{
			[PreserveSig]
			int GetReaderForFile([MarshalAs(UnmanagedType.IUnknown)] object importer, string filename, string searchPath, out ISymUnmanagedReader reader);
			[PreserveSig]
			int GetReaderForStream([MarshalAs(UnmanagedType.IUnknown)] object importer, [MarshalAs(UnmanagedType.IUnknown)] object stream, out ISymUnmanagedReader reader);
		}

		/// <summary>
		/// The base methods are declared again ahead of GetReaderForFile2 because a ComImport
		/// interface's vtable slots follow its own declaration order. Removing or reordering them
		/// would make GetReaderForFile2 call the wrong slot.
		/// </summary>
		[ComImport]
		[ComVisible(false)]
		[Guid("ACCEE350-89AF-4ccb-8B40-1C2C4C6F9434")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder2 : ISymUnmanagedBinder
		{
			void GetReaderForFile(
				IntPtr importer,
				[MarshalAs(UnmanagedType.LPWStr)] string filename,
				[MarshalAs(UnmanagedType.LPWStr)] string SearchPath,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);

			void GetReaderFromStream(
				IntPtr importer,
				IntPtr stream,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);

		
			[PreserveSig]
			int GetReaderForFile2([MarshalAs(UnmanagedType.IUnknown)] object importer, [MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.LPWStr)] string searchPath, SymbolReader.CorSymSearchPolicyAttributes searchPolicy, [MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader pRetVal);
		}
		
		/// <summary>
		/// These are bit flags combined with OR. GetSequencePoints passes 0x4 | 0x8 = 0xC, so
		/// registry and symbol-server lookups are not requested.
		/// </summary>
		private enum CorSymSearchPolicyAttributes
		{
			AllowRegistryAccess = 0x1,
			AllowSymbolServerAccess = 0x2,
			AllowOriginalPathAccess = 0x4,
			AllowReferencePathAccess = 0x8
		}
		
		/// <summary>
		/// Member order must match the native vtable. Members without PreserveSig throw
		/// COMException on a failing HRESULT.
		/// </summary>
		[ComImport]
		[Guid("B4CE6286-2A6B-3712-A3B7-1EE1DAD467B5")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedReader
		{
			ISymUnmanagedDocument GetDocument(
				string url,
				ref Guid language,
				ref Guid languageVendor,
				ref Guid documentType
			);

			void GetDocuments(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] 
				ISymUnmanagedDocument[] docs
			);

			uint GetUserEntryPoint();

			/// <summary>
			/// The caller ignores this HRESULT. A token with no symbol data shows up only as the
			/// ref argument left null.
			/// </summary>
			[PreserveSig]
			int GetMethod(uint token, ref ISymUnmanagedMethod method);

			ISymUnmanagedMethod GetMethodByVersion(uint token, int version);

			void GetVariables(
				uint parent,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] 
				ISymUnmanagedVariable[] vars
			);

			void GetGlobalVariables(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] 
		  		ISymUnmanagedVariable[] vars
			);

			ISymUnmanagedMethod GetMethodFromDocumentPosition(
				ISymUnmanagedDocument document,
				uint line,
				uint column
			);

			void GetSymAttribute(
				uint parent,
				string name,
				ulong size,
				ref uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] 
				byte[] buffer
			);

			void GetNamespaces(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] 
				IntPtr[] /*ISymUnmanagedNamesapce*/ namespaces
			);

			void Initialize(
			[MarshalAs(UnmanagedType.IUnknown)]
			object importer,
			string filename,
			string searchPath,
			[MarshalAs(UnmanagedType.IUnknown)]
			object stream
			);

			void UpdateSymbolStore(
			string filename,
			[MarshalAs(UnmanagedType.IUnknown)]
			object stream
			);

			void ReplaceSymbolStore(
			string filename,
			[MarshalAs(UnmanagedType.IUnknown)]
			object stream
			);

			void GetSymbolStoreFileName(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] 
				char[] name
			);

			void GetMethodsFromDocumentPosition(
				ISymUnmanagedDocument document,
				uint line,
				uint column,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] 
				ISymUnmanagedMethod[] retval
			);
			
			void GetDocumentVersion(
				ISymUnmanagedDocument doc,
				out int version,
				out bool isLatest
			);
			
			void GetMethodVersion(
				ISymUnmanagedMethod method,
				out int version
			);
		}

		[ComImport]
		[Guid("B62B923C-B500-3158-A543-24F307A8B7E1")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedMethod
		{
			uint GetToken();

			uint GetSequencePointCount();

			ISymUnmanagedScope GetRootScope();

			ISymUnmanagedScope GetScopeFromOffset(
				uint offset
			);

			uint Getoffset(
				ISymUnmanagedDocument document, 
				uint line, 
				uint column
			);

			void GetRanges(
				ISymUnmanagedDocument document, 
				uint line, 
				uint column, 
				uint size,
				out uint length, 
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] 
				uint[] ranges
			);

			void GetParameters(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] 
				ISymUnmanagedVariable[] parms
			);

			IntPtr GetNamespace();

			bool GetSourceStartEnd(
				[MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] 
				ISymUnmanagedDocument[] docs,
				[MarshalAs(UnmanagedType.LPArray)]
				uint[] lines,
				[MarshalAs(UnmanagedType.LPArray)]
				uint[] columns
			);

			/// <summary>
			/// All six arrays must hold at least size elements, since size is marshalled from
			/// parameter 0. The documents array comes back as raw pointers that the caller must
			/// release itself.
			/// </summary>
			void GetSequencePoints(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] offsets,
				[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown, SizeParamIndex = 0)] 
				IntPtr[] documents,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] lines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] columns,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] endLines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
				uint[] endColumns
			);
		}

		[ComImport]
		[Guid("68005D0F-B8E0-3B01-84D5-A11A94154942")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedScope
		{
			ISymUnmanagedMethod GetMethod ();
			
			ISymUnmanagedScope GetParent ();
			
			void GetChildren(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				IntPtr[] /*ISymUnmanagedScope*/ children
			);
			
			uint GetStartOffset();
			
			uint GetEndOffset();
			
			uint GetLocalCount();
			
			void GetLocals(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				IntPtr[] /*ISymUnmanagedVariables*/ locals
			);

			void GetNamespaces(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				IntPtr[] /*ISymUnmanagedNamespaces*/ namespaces
			);
		}

		[ComImport]
		[Guid("40DE4037-7C81-3E1E-B022-AE1ABFF2CA08")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedDocument
		{
			void GetURL (
				uint size, 
				out uint length, 
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				char[] url
			);
			
			void GetDocumentType(out Guid retval);

			void GetLanguage(out Guid retval);

			void GetLanguageVendor(out Guid retval);

			void GetCheckSumAlgorithmId(out Guid retval);

			void GetCheckSum(
				uint size, 
				out uint length, 
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)]
				byte[] data
			);

			uint FindClosestLine(uint line);
 
			bool HasEmbeddedSource();

			uint GetSourceLength();
         
			void GetSourceRange(
				uint startLine,
				uint startColumn,
				uint endLine,
				uint endColumn,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=4)]
				byte[] source
			);
		}

		[ComImport]
		[Guid("9F60EEBE-2D9A-3F7C-BF58-80BC991C60BB")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedVariable 
		{

			void GetName(
				uint size, 
				out uint length, 
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				char[] name
			);
			
			uint GetAttributes();
			
			void GetSignature(
				uint size, 
				out uint length, 
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] 
				byte[] name
			);

			uint  GetAddressKind();
			uint  GetAddressField1();
			uint  GetAddressField2();
			uint  GetAddressField3();

			uint  GetStartOffset();
			uint  GetEndOffset();
		}
		
		/// <summary>
		/// Private because only the static members are meant to be used.
		/// </summary>
		private SymbolReader()
		{}

		/// <summary>
		/// Returns null when no symbol data is found for the token. Throws
		/// InvalidOperationException for an out-of-date PDB that sits beside the assembly, and
		/// COMException for other failing binder results.
		/// </summary>
		public static SequencePoint[] GetSequencePoints(string location, int token, string searchPath)
		{
			SequencePoint[] sequencePoints = null;

			ISymUnmanagedReader reader = null;

			CorSymBinder binder = null;
			CorSymBinder2 binder2 = null;
			
			try
			{
				object importer = new MetaDataImport();

				// Kept as uint so a negative int HRESULT keeps its bit pattern and compares
				// directly with the 0x806D.... literals below.
				uint hresult = 0;
				try
				{
					binder2 = new CorSymBinder2();
					hresult = (uint) ((ISymUnmanagedBinder2)binder2).GetReaderForFile2(importer, location, searchPath, CorSymSearchPolicyAttributes.AllowOriginalPathAccess | CorSymSearchPolicyAttributes.AllowReferencePathAccess, out reader);
				}
				catch (COMException exception)
				{
					// Only this one error code switches to the older binder, which gets no search
					// path and no search policy. Any other COMException propagates after the
					// finally block has released the binders.
					if (exception.ErrorCode == -2147221231)
					{
						binder = new CorSymBinder();
						hresult = (uint) ((ISymUnmanagedBinder)binder).GetReaderForFile(importer, location, null, out reader);
					}
					else
					{
						throw;
					}
				}

				// 0x806D0014 is reported as a stale PDB only when a .pdb with the assembly's base
				// name exists in the same folder, e.g. App.dll checks App.pdb. Otherwise the code
				// falls through to the generic COMException below.
				if (hresult == 0x806D0014)
					if (File.Exists(Path.ChangeExtension(location, ".pdb")))
						throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "The PDB file associated with '{0}' is out of date.", location));
				
				// Zero and 0x806D0005 both let execution continue. With either, a null reader
				// simply makes the method return null.
				if (hresult != 0x0 && hresult != 0x806D0005) {
					throw new COMException(String.Format(CultureInfo.InvariantCulture, "Symbol Reader COM error '{0}'", hresult.ToString("X8", CultureInfo.InvariantCulture)));
				}
			}
			finally
			{
				// The binders are released on every path, including the throws above. The reader
				// outlives this block and is released after the method has been read.
				if (binder != null)
				{
					Marshal.ReleaseComObject(binder);
					binder = null;
				}

				if (binder2 != null)
				{
					Marshal.ReleaseComObject(binder2);
					binder2 = null;
				}
			}

			if (reader != null)
			{
				ISymUnmanagedMethod method = null;
				// PreserveSig means a token without symbols does not throw. A null method skips
				// straight to releasing the reader.
				reader.GetMethod((uint)token, ref method);
				if (method != null)
				{
					// Method has symbol info

					ISymUnmanagedScope scope = method.GetRootScope();
					if (scope != null)
					{
						sequencePoints = ReadSequencePoints(scope);
						
						Marshal.ReleaseComObject(scope);
					}

					Marshal.ReleaseComObject(method);
				}

				Marshal.ReleaseComObject(reader);
				reader = null;
			}
			
			return sequencePoints;
		}

		/// <summary>
		/// Asks the scope for its owning method again and releases that reference at the end,
		/// separately from the caller's. The result has exactly the reported count of entries, e.g.
		/// a count of 4 gives four SequencePoint objects, one per array index.
		/// </summary>
		private static SequencePoint[] ReadSequencePoints(ISymUnmanagedScope scope)
		{
			ISymUnmanagedMethod method = scope.GetMethod();
			uint count = method.GetSequencePointCount();

			uint[] offsets = new uint[(int)count];
			IntPtr[] documentPointers = new IntPtr[(int)count];
			uint[] lines = new uint[(int)count];
			uint[] columns = new uint[(int)count];
			uint[] endLines = new uint[(int)count];
			uint[] endColumns = new uint[(int)count];

			uint c;
			// One call fills all six parallel arrays, so index n of each array describes the same
			// sequence point.
			method.GetSequencePoints(count, out c, offsets, documentPointers, lines, columns, endLines, endColumns);

			SequencePoint[] sequencePoints = new SequencePoint[(int)count];

			for (int n = 0; n < count; n++)
			{
				SequencePoint sequencePoint = new SequencePoint();
				sequencePoint.Line = (int)lines[n];
				sequencePoint.Column = (int)columns[n];
				
				IntPtr documentPointer = documentPointers[n];
				// GetTypedObjectForIUnknown wraps the raw pointer in a wrapper that holds its own
				// reference. ReleaseComObject drops the wrapper's reference and Marshal.Release
				// drops the one that arrived in the array.
				ISymUnmanagedDocument document = (ISymUnmanagedDocument)Marshal.GetTypedObjectForIUnknown(documentPointer, typeof(ISymUnmanagedDocument));

				sequencePoint.File = GetURL(document);
				
				Marshal.ReleaseComObject(document);
				Marshal.Release(documentPointer);

				sequencePoints[n] = sequencePoint;
			}

			Marshal.ReleaseComObject(method);
			return sequencePoints;
		}

		/// <summary>
		/// URLs longer than 256 chars are read again into a buffer of the reported length. The
		/// returned length counts the terminating null, hence the minus one: a 12-char path
		/// reports 13.
		/// </summary>
		private static string GetURL(ISymUnmanagedDocument document)
		{
			const int bufferSize = 0x100;
			uint resultSize = bufferSize;//256
			char[] url = new char[bufferSize];

			uint length;
			document.GetURL(resultSize, out length, url);
			// A length above 256 means the first read was cut short. Exactly 256 fits, as 255
			// characters plus the terminator.
			if (length > bufferSize)
			{
				url = new char[length];
				document.GetURL(length, out length, url);
			}

			return new string(url, 0, (int)length - 1);
		}
		
		/// <summary>
		/// Its instance is the importer object GetSequencePoints hands to the binder.
		/// </summary>
		private class MetaDataImport : IMetaDataImport {}
	}
}
