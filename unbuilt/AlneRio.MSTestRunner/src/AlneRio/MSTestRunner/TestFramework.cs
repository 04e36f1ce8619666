/*
 * Reads MSTest attributes from a test assembly by reflection, without referencing the test
 * framework at compile time. FindTestFramework picks the framework assembly that the target
 * references. The private constructor then resolves each attribute type and its properties by name
 * once, and the Find and Has methods read those cached members from a type or method. Every lookup
 * goes through findAttributes, which yields an empty array when the framework lacks an attribute
 * type, so a missing feature reads as "no attribute" instead of failing. GetExportedTypes lets the
 * runtime resolve the target's dependencies from the framework assembly's own directory, for the
 * length of that one call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

using AlneRio.Framework;

namespace AlneRio.MSTestRunner {
	public class TestFramework {
		public const string FRAMEWORK_ASSEMBLY_NAME =
			"Microsoft.VisualStudio.QualityTools.UnitTestFramework";
		public const string SILVERLIGHT_FRAMEWORK_ASSEMBLY_NAME =
			"Microsoft.VisualStudio.QualityTools.UnitTesting.Silverlight";
		public const string TESTPLATFORM_FRAMEWORK_ASSEMBLY_NAME =
			"Microsoft.VisualStudio.TestPlatform.TestFramework";

		/// <summary>
		/// Wraps the first referenced assembly whose simple name matches any of the three
		/// constants, loaded by its full reference name. Returns null when the target references
		/// none of them, and UnitTestRunner then reports no tests.
		/// </summary>
		public static TestFramework FindTestFramework(Assembly targetAssembly) {
			foreach (AssemblyName assemblyName in targetAssembly.GetReferencedAssemblies()) {
				if (
					assemblyName.Name == FRAMEWORK_ASSEMBLY_NAME
					|| assemblyName.Name == SILVERLIGHT_FRAMEWORK_ASSEMBLY_NAME
					|| assemblyName.Name == TESTPLATFORM_FRAMEWORK_ASSEMBLY_NAME
				) {
					Assembly assembly = Assembly.Load(assemblyName);
					return new TestFramework(assembly);
				}
			}
			return null;
		}

		/// <summary>
		/// Namespace shared by every attribute type that the constructor looks up.
		/// </summary>
		private const string NAMESPACE = "Microsoft.VisualStudio.TestTools.UnitTesting";
		/// <summary>
		/// Set once by the constructor. A type stays null when the loaded framework does not define
		/// it, and the properties read from an optional type then stay null too.
		/// </summary>
		Type testClassAttributeType;
		Type testClassExtensionAttributeType;
		Type testMethodAttributeType;
		Type expectedExceptionAttributeType;
		PropertyInfo exceptionTypeProperty;
		PropertyInfo messageProperty;
		Type ignoreAttributeType;
		Type deploymentItemAttributeType;
		PropertyInfo deploymentItemPathProperty;
		PropertyInfo deploymentItemOutputDirectoryProperty;
		Type descriptionAttributeType;
		PropertyInfo descriptionProperty;
		Type hostTypeAttributeType;
		PropertyInfo hostTypeProperty;
		Type testPropertyAttributeType;
		PropertyInfo testPropertyNameProperty;
		PropertyInfo testPropertyValueProperty;
		Type testCategoryAttributeType;
		PropertyInfo testCategoryTestCategoriesProperty;
		Type dataSourceAttributeType;
		PropertyInfo dataSourceProviderInvariantNameProperty;
		PropertyInfo dataSourceConnectionStringProperty;
		PropertyInfo dataSourceTableNameProperty;
		PropertyInfo dataSourceDataAccessMethodProperty;
		PropertyInfo dataSourceDataSourceSettingNameProperty;
		/// <summary>
		/// Directory holding the framework assembly's file; CurrentDomain_AssemblyResolve probes it
		/// for dependencies.
		/// </summary>
		private string publicAssembliesDir;

		/// <summary>
		/// Types are looked up with throwOnError false, so a missing type yields null. Only the
		/// deployment item, host type, category and data source types have their properties read
		/// behind a null check.
		/// </summary>
		private TestFramework(Assembly assembly) {
			testClassAttributeType = assembly.GetType(
				NAMESPACE + ".TestClassAttribute", false);
			testClassExtensionAttributeType = assembly.GetType(
				NAMESPACE + ".TestClassExtensionAttribute", false);
			testMethodAttributeType = assembly.GetType(
				NAMESPACE + ".TestMethodAttribute", false);
			expectedExceptionAttributeType = assembly.GetType(
				NAMESPACE + ".ExpectedExceptionAttribute", false);
			exceptionTypeProperty = expectedExceptionAttributeType.GetProperty("ExceptionType");
			messageProperty = expectedExceptionAttributeType.GetProperty("Message");
			ignoreAttributeType = assembly.GetType(
				NAMESPACE + ".IgnoreAttribute", false);
			deploymentItemAttributeType = assembly.GetType(
				NAMESPACE + ".DeploymentItemAttribute", false);
			if (deploymentItemAttributeType != null) {
				deploymentItemPathProperty = deploymentItemAttributeType.GetProperty("Path");
				deploymentItemOutputDirectoryProperty = deploymentItemAttributeType.GetProperty("OutputDirectory");
			}
			testPropertyAttributeType = assembly.GetType(
				NAMESPACE + ".TestPropertyAttribute", false);
			testPropertyNameProperty = testPropertyAttributeType.GetProperty("Name");
			testPropertyValueProperty = testPropertyAttributeType.GetProperty("Value");
			descriptionAttributeType = assembly.GetType(
				NAMESPACE + ".DescriptionAttribute", false);
			descriptionProperty = descriptionAttributeType.GetProperty("Description");
			hostTypeAttributeType = assembly.GetType(
				NAMESPACE + ".HostTypeAttribute", false);
			if (hostTypeAttributeType != null) {
				hostTypeProperty = hostTypeAttributeType.GetProperty("HostType");
			}
			// The base type is used because GetCustomAttributes also returns attributes derived
			// from it, so any category attribute the test used is found.
			testCategoryAttributeType = assembly.GetType(
				NAMESPACE + ".TestCategoryBaseAttribute", false);
			if (testCategoryAttributeType != null) {
				testCategoryTestCategoriesProperty = testCategoryAttributeType.GetProperty("TestCategories");
			}
			dataSourceAttributeType = assembly.GetType(
				NAMESPACE + ".DataSourceAttribute", false);
			if (dataSourceAttributeType != null) {
				dataSourceProviderInvariantNameProperty = dataSourceAttributeType.GetProperty("ProviderInvariantName");
				dataSourceConnectionStringProperty = dataSourceAttributeType.GetProperty("ConnectionString");
				dataSourceTableNameProperty = dataSourceAttributeType.GetProperty("TableName");
				dataSourceDataAccessMethodProperty = dataSourceAttributeType.GetProperty("DataAccessMethod");
				dataSourceDataSourceSettingNameProperty = dataSourceAttributeType.GetProperty("DataSourceSettingName");
			}
			// The code base is a URI; LocalPath turns it into a file path, and only that path's
			// directory is kept.
			string path = new Uri(assembly.EscapedCodeBase).LocalPath;
			this.publicAssembliesDir = Path.GetDirectoryName(path);
		}

		/// <summary>
		/// A class counts when it carries the test class attribute itself or, where the framework
		/// defines it, the extension attribute. Attributes inherited from base classes are not
		/// considered.
		/// </summary>
		public bool IsTestClass(Type type) {
			if (hasAttribute(type, testClassAttributeType, false)) {
				return true;
			} else if (testClassExtensionAttributeType != null) {
				if (hasAttribute(type, testClassExtensionAttributeType, false)) {
					return true;
				}
			}
			return false;
		}

		public bool IsTestMethod(MethodInfo method) {
			return hasAttribute(method, testMethodAttributeType, false);
		}

		public class ExpectedException {
			public Type ExceptionType;
			public string Message;
		}

		/// <summary>
		/// Returns null when the method has no expected-exception attribute. Otherwise copies the
		/// type and message, leaving either one null if its property was not found.
		/// </summary>
		public ExpectedException FindExpectedException(MethodInfo method) {
			object attribute = findAttribute(method, expectedExceptionAttributeType, false);
			if (attribute == null) {
				return null;
			}
			ExpectedException exceptionInfo = new ExpectedException();
			if (messageProperty != null) {
				exceptionInfo.Message = (string)messageProperty.GetValue(
					attribute, null);
			}
			if (exceptionTypeProperty != null) {
				exceptionInfo.ExceptionType = (Type)exceptionTypeProperty.GetValue(
					attribute, null);
			}
			return exceptionInfo;
		}

		public bool HasIgnoreAttribute(MemberInfo member) {
			return hasAttribute(member, ignoreAttributeType, false);
		}

		public class DeploymentItem {
			public string Path;
			public string OutputDirectory;
		}

		/// <summary>
		/// Unlike the other lookups, this one includes inherited attributes. When the framework
		/// lacks the attribute type the list comes back empty, so the possibly null property fields
		/// are never read.
		/// </summary>
		public IList<DeploymentItem> FindDeploymentItems(MemberInfo member) {
			List<DeploymentItem> deploymentItems = new List<DeploymentItem>();
			try {
				object[] attributes = findAttributes(member, deploymentItemAttributeType, true);
				foreach (object attribute in attributes) {
					DeploymentItem deploymentItem = new DeploymentItem();
					deploymentItem.Path = (string)deploymentItemPathProperty.GetValue(
						attribute, null);
					deploymentItem.OutputDirectory = (string)deploymentItemOutputDirectoryProperty.GetValue(
						attribute, null);
					deploymentItems.Add(deploymentItem);
				}
			} catch (NotSupportedException) {
				// The attribute is not applicable for test methods.
				// Do nothing.
			}
			return deploymentItems;
		}

		public string FindDescription(MemberInfo member) {
			object attribute = findAttribute(member, descriptionAttributeType, false);
			if (attribute == null) {
				return null;
			}
			return (string)descriptionProperty.GetValue(attribute, null);
		}

		/// <summary>
		/// Without a host type attribute type, findAttribute returns null first, so
		/// hostTypeProperty is never read while it is null.
		/// </summary>
		public string FindHostType(MethodInfo method) {
			object attribute = findAttribute(method, hostTypeAttributeType, false);
			if (attribute == null) {
				return null;
			}
			return (string)hostTypeProperty.GetValue(attribute, null);
		}

		/// <summary>
		/// Maps each test property name to its value. When two attributes share a name, whichever
		/// is enumerated last overwrites the other.
		/// </summary>
		public IDictionary<string, string> FindTestProperties(MethodInfo method) {
			Dictionary<string, string> testProperties =
				new Dictionary<string, string>();
			object[] attributes = findAttributes(
				method, testPropertyAttributeType, false);
			foreach (object attribute in attributes) {
				string name = (string)testPropertyNameProperty.GetValue(
					attribute, null);
				string value = (string)testPropertyValueProperty.GetValue(
					attribute, null);
				testProperties[name] = value;
			}
			return testProperties;
		}

		/// <summary>
		/// Concatenates the category lists of all category attributes on the method and keeps
		/// duplicates. The list is empty when the framework has no category attribute.
		/// </summary>
		public IList<string> FindTestCategories(MethodInfo method) {
			List<string> testCategories = new List<string>();
			if (testCategoryAttributeType != null) {
				object[] attributes = findAttributes(
					method, testCategoryAttributeType, false);
				foreach (object attribute in attributes) {
					IList<string> attributeTestCategories =
						(IList<string>)testCategoryTestCategoriesProperty.GetValue(
						attribute, null);
					testCategories.AddRange(attributeTestCategories);
				}
			}
			return testCategories;
		}

		public class DataSource {
			public string DataSourceSettingName;
			public string ProviderInvariantName;
			public string ConnectionString;
			public string TableName;
			/// <summary>
			/// Stays -1 only on an instance that FindDataSource did not fill, because
			/// FindDataSource always overwrites it.
			/// </summary>
			public int DataAccessMethod = -1;
		}

		public DataSource FindDataSource(MethodInfo method) {
			if (dataSourceAttributeType == null) {
				return null;
			}
			object attribute = findAttribute(method, dataSourceAttributeType, false);
			if (attribute == null) {
				return null;
			}
			DataSource dataSource = new DataSource();
			dataSource.ProviderInvariantName = (string)
				dataSourceProviderInvariantNameProperty.GetValue(attribute, null);
			dataSource.ConnectionString = (string)
				dataSourceConnectionStringProperty.GetValue(attribute, null);
			dataSource.TableName = (string)
				dataSourceTableNameProperty.GetValue(attribute, null);
			dataSource.DataAccessMethod = (int)
				dataSourceDataAccessMethodProperty.GetValue(attribute, null);
			dataSource.DataSourceSettingName = (string)
				dataSourceDataSourceSettingNameProperty.GetValue(attribute, null);
			return dataSource;
		}

		/// <summary>
		/// Registers the resolve handler only while GetExportedTypes may load the target's
		/// dependencies, and the finally block unhooks it even when loading throws. Removing a new
		/// delegate works because delegates compare equal by target and method.
		/// </summary>
		public Type[] GetExportedTypes(Assembly assembly) {
			try {
				AppDomain.CurrentDomain.AssemblyResolve
					+= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
				return assembly.GetExportedTypes();
			} finally {
				AppDomain.CurrentDomain.AssemblyResolve
					-= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			}
		}

		/// <summary>
		/// Called by the runtime only while GetExportedTypes has it registered. It looks for the
		/// requested simple name as a .dll in publicAssembliesDir and loads the file from there.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args){
			// args.Name is a full assembly display name; its simple name is the file name. A miss
			// returns null and lets normal resolution fail.
			string assemblyFile = Path.Combine(publicAssembliesDir, new AssemblyName(args.Name).Name + ".dll");
			// For a request named Foo with version and culture parts, the file probed is
			// publicAssembliesDir\Foo.dll.
			if (File.Exists(assemblyFile)) {
				return System.Reflection.Assembly.LoadFrom(assemblyFile);
			} else {
				// Unable to resolve
				System.Diagnostics.Trace.WriteLine("Couldn't find: " + args.Name + " at " + assemblyFile);
				return null;
			}
		}

		private static bool hasAttribute(
			ICustomAttributeProvider provider, Type attributeType, bool inherit) {
			return findAttributes(provider, attributeType, inherit).Length != 0;
		}

		private static object findAttribute(
			ICustomAttributeProvider provider, Type attributeType, bool inherit) {
			object[] attributes = findAttributes(
				provider, attributeType, inherit);
			if (attributes == null || attributes.Length == 0) {
				return null;
			}
			// When several instances are present, the first returned is used.
			return attributes[0];
		}

		/// <summary>
		/// Guards every optional framework feature: a null attribute type yields an empty array
		/// instead of reaching GetCustomAttributes. Each Has method then answers false and each
		/// Find method returns null or an empty result.
		/// </summary>
		private static object[] findAttributes(
			ICustomAttributeProvider provider, Type attributeType, bool inherit) {
			if (attributeType == null) {
				return new object[0];
			}
			return provider.GetCustomAttributes(attributeType, inherit);
		}
	}
}
