/*
 * Lists and saves the IDE's open documents through the DTE automation model, and keeps going when
 * single documents fail. GetDocuments gets a count from getCount, which retries when the count
 * throws. It then fetches each document by index and skips any that throw. SaveDocuments saves
 * each unsaved document from that list and traces failures instead of stopping.
 */
namespace AlneRio.Services {
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using EnvDTE;

	public class DocumentUtilities {
		public static void SaveDocuments(DTE dte) {
			ICollection<Document> documents = GetDocuments(dte);

			foreach (Document document in documents) {
				try {
					// Only documents with unsaved changes are saved. Passing null gives no new
					// file name.
					if (document.Saved == false) {
						document.Save(null);
					}
				} catch (InvalidCastException exception) {
					System.Diagnostics.Trace.WriteLine(exception);
				} catch (COMException exception) {
					/* e.g. design view of ASP form */
					if (document != null) {
						System.Diagnostics.Trace.WriteLine("Couldn't save document: " + getFullNameOrMessage(document));
						System.Diagnostics.Trace.WriteLine(exception.Message);
					} else {
						System.Diagnostics.Trace.WriteLine(exception);
					}
				}
			}
		}

		public static ICollection<Document> GetDocuments(DTE dte) {
			Documents documents = dte.Documents;
			int count = getCount(dte, documents);
			List<Document> documentList = new List<Document>();
			for (int i = 0; i < count; i++) {
				try {
					// DTE collections are 1-based, so loop index 0 fetches item 1.
					Document document = documents.Item(i + 1);
					documentList.Add(document);
				} catch (Exception exception) {
					/* a COM exception may be thrown here if Document.Width has been set to 0 */
					System.Diagnostics.Trace.WriteLine("GetDocuments: " + exception.Message);
				}
			}
			return documentList;
		}

		private static int getCount(DTE dte, Documents documents) {
			// workaround for bug in VS 2015: sometimes Documents.Count throws a strange exception,
			// something like 'Exception from HRESULT: 0x80020009 (DISP_E_EXCEPTION)'.
			Document activeDocument = FindActiveDocument(dte);
			const int maxAttempts = 100;
			// After 100 failed attempts the count becomes 0, and GetDocuments then returns an
			// empty list.
			for (int j = 0; j < maxAttempts; j++) {
				try {
					return documents.Count;
				} catch (COMException) {
					System.Diagnostics.Trace.WriteLine("Workaround for bug in VS 2015 RC when retrieving Documents.Count.");
					if (activeDocument != null) {
						activeDocument.Activate();
					}
				}
			}
			System.Diagnostics.Trace.WriteLine("Giving up and returning a Documents.Count of 0.");
			return 0;
		}

		/// <summary>
		/// Returns null both when there is no active document and when reading it throws
		/// ArgumentException.
		/// </summary>
		public static Document FindActiveDocument(DTE dte) {
			// workaround for bug in VS 2015: sometimes DTE.ActiveDocument throws 'System.ArgumentException : Member not found.'.
			Document document = null;
			try {
				document = dte.ActiveDocument;
			} catch (ArgumentException) {
				System.Diagnostics.Trace.WriteLine("Workaround for bug in VS 2015 when retrieving DTE.ActiveDocument.");
			}
			return document;
		}

		private static string getFullNameOrMessage(Document document) {
			try {
				// The result is used only in log text, so any exception is turned into its
				// message.
				return document.FullName;
			} catch (Exception exception) {
				return exception.Message;
			}
		}
	}
}
