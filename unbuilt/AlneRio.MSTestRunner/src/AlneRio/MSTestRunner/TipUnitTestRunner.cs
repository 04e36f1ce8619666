/*
 * Discovers unit tests by passing the assembly file to the test framework's own unit test loader,
 * instead of reflecting over attributes. FindTestElements loads the elements and drops those the
 * filter rejects. For each remaining element it reads ignore state, categories and host type, then
 * passes them to AssignIsRunnable before collecting the element.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

using AlneRio.Framework;
using Microsoft.VisualStudio.TestTools.Common;

namespace AlneRio.MSTestRunner {
	public class TipUnitTestRunner: BaseUnitTestRunner {
		/// <summary>
		/// Sends loader warnings to trace output. Deriving from MarshalByRefObject lets the loader
		/// call it by reference across an application domain boundary.
		/// </summary>
		class WarningHandler: MarshalByRefObject, IWarningHandler {
			public void Write(object sender, WarningEventArgs ea) {
				System.Diagnostics.Trace.WriteLine("Warning: " + ea.Warning);
			}
		}

		internal override List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly) {
			List<TestElement> testElements = new List<TestElement>();
			string assemblyFile = new Uri(assembly.EscapedCodeBase).LocalPath;
			ICollection testCollection = enumerateTests(assemblyFile);
			foreach (TestElement testElement in testCollection) {
				if (!filter.Include(testElement.HumanReadableId)) {
					continue;
				}
				bool ignored = getIgnored(testElement);
				IList<string> testCategories = getTestCategories(testElement);
				bool isDatasourced = testElement.HostType != null;
				AssignIsRunnable(
					testElement, ignored, categoryFilter, testCategories, isDatasourced);
				testElements.Add(testElement);
			}
			return testElements;
		}

		/// <summary>
		/// Reads Ignored by reflection on the element's runtime type. An element type without that
		/// property counts as not ignored.
		/// </summary>
		private static bool getIgnored(TestElement testElement) {
			PropertyInfo ignoredProperty = testElement.GetType().GetProperty("Ignored");
			if (ignoredProperty == null) {
				return false;
			}
			return (bool)ignoredProperty.GetValue(testElement, null);
		}

		/// <summary>
		/// Puts the TestCategory property value, if any, ahead of every category item on the
		/// element.
		/// </summary>
		private IList<string> getTestCategories(TestElement testElement) {
			List<string> testCategories = new List<string>();
			string testCategory = (string)testElement.Properties["TestCategory"];
			if (testCategory != null) {
				testCategories.Add(testCategory);
			}
			foreach (TestCategoryItem testCategoryItem in testElement.TestCategories) {
				testCategories.Add(testCategoryItem.TestCategory);
			}
			return testCategories;
		}

		/// <summary>
		/// Loads the loader assembly for MSTestVersion by strong name, then builds the unit test
		/// loader through its constructor that takes an ITmi.
		/// </summary>
		private ICollection enumerateTests(string assemblyFile) {
			string objectModel = string.Format("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Tip, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", MSTestVersion);
			Assembly objectModelAssembly = Assembly.Load(objectModel);
			Type unitTestTipType = objectModelAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestTip");
			ConstructorInfo unitTestTipConstructor =
				unitTestTipType.GetConstructor(new Type[] { typeof(ITmi) });

			object tmi = null;
			if (MSTestVersion >= new Version("10.0.0.0")) {
				string tmiTypeName = string.Format(
					"Microsoft.VisualStudio.TestTools.TestManagement.Tmi, Microsoft.VisualStudio.QualityTools.TMI, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a",
					MSTestVersion);
				Type tmiType = Type.GetType(tmiTypeName, true);
				Type eventHandlerType = tmiType.GetNestedType("TmiWarningEventHandler");
				ConstructorInfo tmiConstructor = tmiType.GetConstructor(new Type[] { eventHandlerType });
				tmi = tmiConstructor.Invoke(new object[1] { null });
			}

			ITip tip = (ITip)unitTestTipConstructor.Invoke(new object[] { tmi });
			// The returned collection is enumerated as TestElement instances by FindTestElements.
			return tip.Load(assemblyFile, null, new WarningHandler());
		}
	}
}
