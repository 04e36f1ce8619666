/*
 * Event argument types for test runs: per-test results, a suite identified by assembly and test
 * path, and categorised output text. The test and output types are serializable, so they can be
 * copied through serialization.
 */
using System;
using AlneRio.Framework;

namespace AlneRio.Services.TestRunner {
	[Serializable]
	public class TestEventArgs : EventArgs {
		public bool IsExecuted;
		public bool IsFailure;
		public bool IsSuccess;
		public string Message;
		public string Name;
		public string StackTrace;
		public string TestRunner;
		public TimeSpan TimeSpan;
		public int TotalTests;
	}

    public class SuiteEventArgs : EventArgs
    {
        public SuiteEventArgs(string assemblyPath, string testPath)
        {
            AssemblyPath = assemblyPath;
            TestPath = testPath;
        }

        public string AssemblyPath {get; private set; }

        public string TestPath {get; private set; }

        /// <summary>
        /// Shared instance with both paths null.
        /// </summary>
        public static SuiteEventArgs Empty = new SuiteEventArgs(null, null);
    }

	[Serializable]
	public class OutputStringEventArgs : EventArgs{
		public OutputStringEventArgs(string text, Category category)
		{
			this.text = text;
			this.category = category;
		}

		public string Text {
			get {
				return text;
			}
		}

		public Category Category {
			get {
				return category;
			}
		}

		private string text;
		private Category category;
	}
}
