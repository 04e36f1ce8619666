/*
 * Declares a visitor over EnvDTE code-model elements, with one Visit overload per element kind and
 * one for exceptions, each returning a bool.
 */
using System;

using EnvDTE;

namespace TortaTec.EnvDte {
	interface ICodeElementVisitor {
		bool Visit(EnvDTE.Project project);
		bool Visit(EnvDTE.ProjectItem projectItem);
		bool Visit(EnvDTE.CodeNamespace codeNamespace);
		bool Visit(EnvDTE.CodeClass codeClass);
		bool Visit(EnvDTE.CodeInterface codeClass);
		bool Visit(EnvDTE.CodeFunction codeFunction);
		bool Visit(Exception e);
	}

}
