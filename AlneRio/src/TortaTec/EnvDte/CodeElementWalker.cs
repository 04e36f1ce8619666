/*
 * Walks the Visual Studio automation model depth first and hands each node to an
 * ICodeElementVisitor. The path runs from a solution through its projects, project items, nested
 * project items and file code models down to code elements. For projects, project items,
 * namespaces, classes and interfaces, a false return from Visit stops descent into that node's
 * children. Exceptions raised while walking a child go to visitor.Visit(e); if that returns false
 * the exception is rethrown, otherwise the walk moves on to the next sibling.
 */
using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
	/// <summary>
	/// Walks solutions, projects, project items and code elements,
	/// handing each of them to a visitor.
	/// </summary>
	internal class CodeElementWalker
	{
		public static void Walk( ICodeElementVisitor visitor, Solution solution )
		{
			int count = solution.Count;
			for( int i=0; i<count; i++ )
			{
				try
				{
					// Solution.Item is indexed from 1, so i+1 maps the zero-based loop onto items
					// 1..Count.
					Project project = solution.Item( i+1 );
					if( project != null )
					{
						Walk( visitor, project );
					}
				}
				catch( Exception e )
				{
					if( !visitor.Visit( e )) throw;
				}
			}
		}

		public static void Walk( ICodeElementVisitor visitor, Project project )
		{
			if( visitor.Visit( project ))
			{
				if( project.ProjectItems != null )
				{
					Walk( visitor, project.ProjectItems );
				}
			}
		}

		public static void Walk( ICodeElementVisitor visitor, ProjectItems projectItems )
		{
			foreach( ProjectItem projectItem in projectItems )
			{
				try
				{
					Walk( visitor, projectItem );
				}
				catch( Exception e )
				{
					if( !visitor.Visit( e )) throw;
				}
			}
		}

		public static void Walk( ICodeElementVisitor visitor, ProjectItem projectItem )
		{
			if( visitor.Visit( projectItem ))
			{
				// The code model and the nested items are guarded separately. If reading the code
				// model fails and the visitor accepts the exception, the nested items are still
				// walked.
				try
				{
					if( projectItem.FileCodeModel != null )
					{
						Walk( visitor, projectItem.FileCodeModel );
					}
				}
				catch( Exception e )
				{
					if( !visitor.Visit( e )) throw;
				}
				try
				{
					if( projectItem.ProjectItems != null )
					{
						Walk( visitor, projectItem.ProjectItems );
					}
				}
				catch( Exception e )
				{
					if( !visitor.Visit( e )) throw;
				}
			}
		}

		public static void Walk( ICodeElementVisitor visitor, FileCodeModel fileCodeModel )
		{
			Walk( visitor, fileCodeModel.CodeElements );
		}

		public static void Walk( ICodeElementVisitor visitor, CodeElements codeElements )
		{
			foreach( CodeElement codeElement in codeElements )
			{
				try
				{
					// Only these four kinds are walked; any other element kind is skipped without
					// a Visit call.
					if( codeElement is CodeClass )
					{
						Walk( visitor, (CodeClass)codeElement );
					}
					else if( codeElement is CodeInterface )
					{
						Walk( visitor, (CodeInterface)codeElement );
					}
					else if( codeElement is CodeNamespace )
					{
						Walk( visitor, (CodeNamespace)codeElement );
					}
					else if( codeElement is CodeFunction )
					{
						Walk( visitor, (CodeFunction)codeElement );
					}
				}
				catch( Exception e )
				{
					if( !visitor.Visit( e )) throw;
				}
			}
		}

		public static void Walk( ICodeElementVisitor visitor, CodeNamespace codeNamespace )
		{
			if( visitor.Visit( codeNamespace ))
			{
				Walk( visitor, codeNamespace.Members );
			}
		}

		public static void Walk( ICodeElementVisitor visitor, CodeClass codeClass )
		{
			if( visitor.Visit( codeClass ))
			{
				Walk( visitor, codeClass.Members );
			}
		}

		public static void Walk( ICodeElementVisitor visitor, CodeInterface codeInterface )
		{
			if( visitor.Visit( codeInterface ))
			{
				Walk( visitor, codeInterface.Members );
			}
		}

		public static void Walk( ICodeElementVisitor visitor, CodeFunction codeFunction )
		{
			// Functions are leaves: the return value of Visit is ignored and nothing below them is
			// walked.
			visitor.Visit( codeFunction );
		}
	}
}
