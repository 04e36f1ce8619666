using System;

namespace AlneRio.Framework
{
	/// <summary>
	/// <para>Applies a custom test runner to an assembly.</para>
	///
	/// <para>This attribute is typically applied in AssemblyInfo as follows:</para>
	///
	/// <para>[assembly: CustomTestRunner(typeof(<i>testrunner-class</i>))]</para>
	/// </summary>
	public class CustomTestRunnerAttribute : Attribute{
		/// <summary>
		/// Holds whatever type was passed, including null; nothing here checks that it implements a
		/// runner interface.
		/// </summary>
		private Type testRunnerType;
		
		/// <summary>
		/// Create a new CustomTestRunnerAttribute.
		/// </summary>
		/// <param name="testRunnerType">Type of the custom test runner.</param>
		public CustomTestRunnerAttribute(Type testRunnerType){
			// Routes through the property setter, so the property stays the single place the value
			// is stored.
			TestRunnerType = testRunnerType;
		}
		
		/// <summary>
		/// Type of the custom test runner.
		/// </summary>
		public Type TestRunnerType {
			get {return testRunnerType;}
			set {testRunnerType = value;}
		}
	}
}
