/*
 * Discovers unit tests by reflecting over an assembly's exported types through TestFramework, and
 * builds the framework's own test elements for them. FindTestElements walks each concrete, closed
 * test class and then each test method that the filter admits. For each method it gathers the
 * expected exception, data source, description, ignore state, categories, host type and deployment
 * items, and hands the finished element to AssignIsRunnable. UnitTestElementFactory builds each
 * element by reflection against the object-model assembly for MSTestVersion, resolving that
 * assembly's members once per discovery call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using AlneRio.Framework;
using Microsoft.VisualStudio.TestTools.Common;

namespace AlneRio.MSTestRunner {
	public class UnitTestRunner: BaseUnitTestRunner {
		/// <summary>
		/// Decides whether methods declared on base classes are discovered; false adds DeclaredOnly
		/// to the method lookup.
		/// </summary>
		private readonly bool allowAbstractTests;

		/// <summary>
		/// By default, inherited tests are allowed only for MSTestVersion 10.0 and later.
		/// </summary>
		public UnitTestRunner() {
			// 6136: 10.0.0.0 (VS2010)
			// 6119: 9.0.0.0 (VS2008 SP1)
			allowAbstractTests = (MSTestVersion >= new Version(10, 0));
		}

		public UnitTestRunner(bool allowAbstractTests) {
			this.allowAbstractTests = allowAbstractTests;
		}

		internal override List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly) {
			List<TestElement> testElements = new List<TestElement>();
			TestFramework testFramework = TestFramework.FindTestFramework(assembly);
			// An assembly that references none of the known framework assemblies yields an empty
			// list, not an error.
			if (testFramework == null) {
				return testElements;
			}
			// Public instance methods are always searched, and DeclaredOnly, when set, hides
			// methods from base classes. Static and non-public methods are then added, so
			// IsTestMethod decides which methods count, not their visibility.
			BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			if (!allowAbstractTests) {
				flags |= BindingFlags.DeclaredOnly;
			}
			flags |= BindingFlags.Static | BindingFlags.NonPublic;
			string assemblyFile = new Uri(assembly.EscapedCodeBase).LocalPath;
			// Created once per call, so the reflection lookups in its constructor are shared by
			// every element built here.
			UnitTestElementFactory testElementFactory = new UnitTestElementFactory(MSTestVersion);
			foreach (Type type in testFramework.GetExportedTypes(assembly)) {
				if (type.IsAbstract) {
					// Silverlight 3 - don't run abstract test classes.
					continue;
				}
				if (type.ContainsGenericParameters) {
					// Silverlight 3 - don't run test classes with
					// unassigned type parameters.
					continue;
				}
				if (!testFramework.IsTestClass(type)) {
					continue;
				}
				// A class-level ignore attribute marks every test method in that class as ignored.
				bool ignoredSoleyFromBeingInIgnoredClass = false;
				if (testFramework.HasIgnoreAttribute(type)) {
					ignoredSoleyFromBeingInIgnoredClass = true;
				}
				// Read once per class and added to the element of every test method in it.
				IList<TestFramework.DeploymentItem> classDeploymentItems =
					testFramework.FindDeploymentItems(type);
				foreach (MethodInfo method in type.GetMethods(flags)) {
					if (!testFramework.IsTestMethod(method)) {
						continue;
					}
					// For method Adds in class Ns.CalcTests the identifier is Ns.CalcTests.Adds. A
					// nested class contributes a '+' through FullName.
					string humanReadableId = type.FullName + "." + method.Name;
					if (!filter.Include(humanReadableId)) {
						continue;
					}
					TestFramework.ExpectedException expectedException =
						testFramework.FindExpectedException(method);
					TestFramework.DataSource dataSource = testFramework.FindDataSource(method);
					string description = testFramework.FindDescription(method);
					// Every element built here gets Guid.Empty as its id.
					TestElement testElement = testElementFactory.Create(Guid.Empty,
						method, type, assemblyFile, expectedException, dataSource, description);
					bool ignored = testFramework.HasIgnoreAttribute(method);
					ignored = ignored || ignoredSoleyFromBeingInIgnoredClass;
					IList<string> testCategories = getTestCategories(testFramework, method);
					// isDatasourced follows the host type attribute, not FindDataSource.
					bool isDatasourced = testFramework.FindHostType(method) != null;
					IList<TestFramework.DeploymentItem> methodDeploymentItems =
						testFramework.FindDeploymentItems(method);
					// Class items are added before method items, so the element lists them in that
					// order.
					addDeploymentItems(testElement, classDeploymentItems);
					addDeploymentItems(testElement, methodDeploymentItems);
					AssignIsRunnable(
						testElement, ignored, categoryFilter, testCategories, isDatasourced);
					testElements.Add(testElement);
				}
			}
			return testElements;
		}

		private static void addDeploymentItems(TestElement testElement,
			IList<TestFramework.DeploymentItem> deploymentItems) {
			foreach (TestFramework.DeploymentItem deploymentItem in deploymentItems) {
				testElement.DeploymentItems.Add(new DeploymentItem(
					deploymentItem.Path, deploymentItem.OutputDirectory));
			}
		}

		/// <summary>
		/// A TestProperty named TestCategory comes first, followed by every category from the
		/// category attributes, with duplicates kept. For example,
		/// TestProperty("TestCategory","Slow") plus TestCategory("Db") gives Slow, Db.
		/// </summary>
		private IList<string> getTestCategories(TestFramework testFramework, MethodInfo method) {
			List<string> testCategories = new List<string>();
			IDictionary<string, string> testProperties = testFramework.FindTestProperties(method);
			string testCategory;
			testProperties.TryGetValue("TestCategory", out testCategory);
			if (testCategory != null) {
				testCategories.Add(testCategory);
			}
			IList<string> methodTestCategories = testFramework.FindTestCategories(method);
			testCategories.AddRange(methodTestCategories);
			return testCategories;
		}

		/// <summary>
		/// Caches the object-model types, their properties and AssignCodeBase for one framework
		/// version, and builds unit test elements from them.
		/// </summary>
		class UnitTestElementFactory {
			string adapterTypeName;
			Type testMethodType;
			PropertyInfo expectedExceptionProperty;
			PropertyInfo expectedExceptionMessageProperty;
			Type unitTestElementType;
			MethodInfo assignCodeBaseMethod;
			PropertyInfo ignoredProperty;
			PropertyInfo dataSourceSettingNameProperty;
			PropertyInfo dataConnectionStringProperty;
			PropertyInfo dataTableNameProperty;
			PropertyInfo dataAccessMethodProperty;
			PropertyInfo dataProviderNameProperty;

			public UnitTestElementFactory(Version mstestVersion) {
				string objectModel = string.Format("Microsoft.VisualStudio.QualityTools.Tips.UnitTest.ObjectModel, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", mstestVersion);
				Assembly objectModelAssembly = Assembly.Load(objectModel);
				testMethodType =
					objectModelAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.TestMethod");
				// Either property may be null for a version that lacks it, and Create then skips
				// setting it.
				expectedExceptionProperty = testMethodType.GetProperty("ExpectedException");
				expectedExceptionMessageProperty = testMethodType.GetProperty("ExpectedExceptionMessage");
				unitTestElementType =
					objectModelAssembly.GetType("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestElement");
				assignCodeBaseMethod = unitTestElementType.GetMethod("AssignCodeBase");
				ignoredProperty = unitTestElementType.GetProperty("Ignored");
				dataSourceSettingNameProperty = unitTestElementType.GetProperty("DataSourceSettingName");
				dataConnectionStringProperty = unitTestElementType.GetProperty("DataConnectionString");
				dataTableNameProperty = unitTestElementType.GetProperty("DataTableName");
				dataAccessMethodProperty = unitTestElementType.GetProperty("DataAccessMethod");
				dataProviderNameProperty = unitTestElementType.GetProperty("DataProviderName");
				// Assembly-qualified name of the adapter, handed to each element as a string.
				adapterTypeName = string.Format("Microsoft.VisualStudio.TestTools.TestTypes.Unit.UnitTestAdapter, Microsoft.VisualStudio.QualityTools.Tips.UnitTest.Adapter, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", mstestVersion);
			}

			/// <summary>
			/// Builds the test method descriptor from the method name and the class's full name.
			/// The expected exception is stored as an assembly-qualified type name string, along
			/// with its message. The descriptor is wrapped in a unit test element, which then
			/// receives storage, description, code base and data source settings.
			/// </summary>
			public TestElement Create(Guid id, MethodInfo method, Type type, string codeBase,
				TestFramework.ExpectedException expectedException, TestFramework.DataSource dataSource,
				string description) {
				// Do the equivalent of:
				// TestMethod testMethod = new TestMethod(methodName, className)
				// ... testMethod.ExpectedException = xxx;
				// UnitTestElement testElement = new UnitTestElement(guid, methodName, pluginMonikerId, testMethod)
				object testMethod = Activator.CreateInstance(
					testMethodType, new object[] { method.Name, type.FullName });
				if (expectedException != null) {
					if (expectedExceptionProperty != null) {
						expectedExceptionProperty.SetValue(testMethod,
							expectedException.ExceptionType.AssemblyQualifiedName, null);
					}
					if (expectedExceptionMessageProperty != null) {
						expectedExceptionMessageProperty.SetValue(testMethod,
							expectedException.Message, null);
					}
				}
				TestElement testElement = (TestElement)Activator.CreateInstance(
					unitTestElementType, new object[] {
						id, method.Name, adapterTypeName, testMethod });
				// Both Storage and AssignCodeBase receive the test assembly's local path.
				testElement.Storage = codeBase;
				// A null description leaves the element's own default in place.
				if (description != null) {
					testElement.Description = description;
				}
				// 'AssignCodeBase' seems to be called too.
				assignCodeBaseMethod.Invoke(testElement, new object[] { codeBase });
				// Set only when the method has a data source attribute. DataAccessMethod receives
				// the int that FindDataSource read.
				if (dataSource != null) {
					dataSourceSettingNameProperty.SetValue(
						testElement, dataSource.DataSourceSettingName, null);
					dataConnectionStringProperty.SetValue(
						testElement, dataSource.ConnectionString, null);
					dataTableNameProperty.SetValue(
						testElement, dataSource.TableName, null);
					dataAccessMethodProperty.SetValue(
						testElement, dataSource.DataAccessMethod, null);
					dataProviderNameProperty.SetValue(
						testElement, dataSource.ProviderInvariantName, null);
				}
				return testElement;
			}
		}
	}
}
