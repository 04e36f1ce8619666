// Part of the Visual Studio stand-in: open documents, their text, the caret and selection.
using System;
using System.IO;
using System.Linq;
using EnvDTE;

namespace VisualStudio
{
    public class DocumentStandIn : StandIn
    {
        readonly Dte dte;
        public readonly ProjectItemStandIn Item;
        public readonly WindowStandIn Window;
        public readonly TextDocumentStandIn Text;

        public DocumentStandIn(Dte dte, ProjectItemStandIn item) : base(typeof(EnvDTE.Document))
        {
            this.dte = dte;
            Item = item;
            Window = new WindowStandIn(dte, "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}", item.Name, null, this);
            Text = new TextDocumentStandIn(() => File.ReadAllText(item.FullPath), this);
        }

        public string FullName => Item.FullPath;
        public string Name => Item.Name;
        public string Path => System.IO.Path.GetDirectoryName(Item.FullPath) + System.IO.Path.DirectorySeparatorChar;
        /// <summary>
        /// Language is fixed to CSharp for any file, and ReadOnly below to false, unlike Visual
        /// Studio, which reports each document's own language and state.
        /// </summary>
        public string Language => "CSharp";
        public string Kind => "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";
        /// <summary>
        /// Saved is always true, and Save writes nothing and reports success, whereas Visual
        /// Studio's Document tracks unsaved edits and writes the file.
        /// </summary>
        public bool Saved => true;
        public bool ReadOnly => false;
        public object ProjectItem => Item.Proxy;
        public object ActiveWindow => Window.Proxy;
        public object DTE => dte.Proxy;
        public object Selection => Text.Selection.Proxy;
        public TextSelectionStandIn SelectionModel => Text.Selection;
        public vsSaveStatus Save(string fileName) => vsSaveStatus.vsSaveSucceeded;
        public void Activate() => dte.Active = Window;
        public object Object(string modelKind) => Text.Proxy;
    }

    /// <summary>
    /// A text, as a document or an Output pane holds it, with 1-based lines and offsets.
    /// </summary>
    public class TextDocumentStandIn : StandIn
    {
        readonly Func<string> text;
        readonly DocumentStandIn document;
        public readonly TextSelectionStandIn Selection;

        public TextDocumentStandIn(Func<string> text, DocumentStandIn document) : base(typeof(TextDocument))
        {
            this.text = text;
            this.document = document;
            Selection = new TextSelectionStandIn(this);
        }

        public string Content => text().Replace("\r\n", "\n");
        public string[] Lines => Content.Split('\n');
        public DocumentStandIn DocumentModel => document;
        public object Parent => document?.Proxy;
        public object get_Selection() => Selection.Proxy;
        public object StartPoint => new TextPointStandIn(this, 1, 1).Proxy;
        public object EndPoint => new TextPointStandIn(this, Lines.Length, Lines.Last().Length + 1).Proxy;
        public object CreateEditPoint(object textPoint) =>
            textPoint == null ? StartPoint : new TextPointStandIn(this, ((TextPoint)textPoint).Line, ((TextPoint)textPoint).LineCharOffset).Proxy;
        public string Language => "CSharp";

        public int ToOffset(int line, int lineCharOffset) =>
            Lines.Take(line - 1).Sum(l => l.Length + 1) + lineCharOffset - 1;
    }

    /// <summary>
    /// A point in a text; it is also an edit point.
    /// </summary>
    public class TextPointStandIn : StandIn
    {
        public readonly TextDocumentStandIn Document;

        public TextPointStandIn(TextDocumentStandIn document, int line, int lineCharOffset) : base(typeof(TextPoint), typeof(EditPoint), typeof(VirtualPoint))
        {
            Document = document;
            Line = line;
            LineCharOffset = lineCharOffset;
        }

        public int Line { get; private set; }
        public int LineCharOffset { get; private set; }
        public int DisplayColumn => LineCharOffset;
        public int AbsoluteCharOffset => Document.ToOffset(Line, LineCharOffset) + 1;
        public bool AtStartOfDocument => Line == 1 && LineCharOffset == 1;
        public bool AtEndOfDocument => Line == Document.Lines.Length && LineCharOffset == Document.Lines.Last().Length + 1;
        public int LineLength => Document.Lines[Line - 1].Length;
        public object Parent => Document.Proxy;
        public object DTE => Document.DocumentModel?.DTE;
        public object CreateEditPoint() => new TextPointStandIn(Document, Line, LineCharOffset).Proxy;
        /// <summary>
        /// Shows the point: its document's window comes to the front.
        /// </summary>
        public bool TryToShow(vsPaneShowHow how, object pointOrCount)
        {
            // Both arguments are ignored and true is always returned, whereas Visual Studio
            // scrolls to the point and reports whether it could be shown.
            Document.DocumentModel?.Activate();
            return true;
        }
        public void MoveToLineAndOffset(int line, int offset) { Line = line; LineCharOffset = offset; }
        public void MoveToPoint(TextPoint point) { Line = point.Line; LineCharOffset = point.LineCharOffset; }
        public void StartOfDocument() { Line = 1; LineCharOffset = 1; }
        public void EndOfDocument() { Line = Document.Lines.Length; LineCharOffset = Document.Lines.Last().Length + 1; }

        public string GetText(object pointOrCount)
        {
            int start = Document.ToOffset(Line, LineCharOffset);
            int end = pointOrCount is TextPoint point ? Document.ToOffset(point.Line, point.LineCharOffset) : start + (int)pointOrCount;
            return Document.Content.Substring(Math.Min(start, end), Math.Abs(end - start));
        }

        public object get_CodeElement(vsCMElement scope)
        {
            var code = Document.DocumentModel?.Item.Code;
            return code?.ElementAt(AbsoluteCharOffset - 1, scope)?.Proxy;
        }
    }

    /// <summary>
    /// The caret, with the selection running from the anchor to it.
    /// </summary>
    public class TextSelectionStandIn : StandIn
    {
        readonly TextDocumentStandIn document;
        TextPointStandIn anchor, active;

        public TextSelectionStandIn(TextDocumentStandIn document) : base(typeof(TextSelection))
        {
            this.document = document;
            anchor = active = new TextPointStandIn(document, 1, 1);
        }

        public object Parent => document.Proxy;
        public object DTE => document.DocumentModel?.DTE;
        public object ActivePoint => active.Proxy;
        public object AnchorPoint => anchor.Proxy;
        public object TopPoint => (before(anchor, active) ? anchor : active).Proxy;
        public object BottomPoint => (before(anchor, active) ? active : anchor).Proxy;
        public bool IsEmpty => anchor.Line == active.Line && anchor.LineCharOffset == active.LineCharOffset;
        public int CurrentLine => active.Line;
        public int CurrentColumn => active.LineCharOffset;
        public string Text => new TextPointStandIn(document, ((TextPoint)TopPoint).Line, ((TextPoint)TopPoint).LineCharOffset).GetText(BottomPoint);

        static bool before(TextPointStandIn a, TextPointStandIn b) => a.Line < b.Line || a.Line == b.Line && a.LineCharOffset <= b.LineCharOffset;

        public void MoveToLineAndOffset(int line, int offset, bool extend)
        {
            active = new TextPointStandIn(document, line, offset);
            if (!extend) anchor = active;
        }

        public void MoveToPoint(object point, bool extend) => MoveToLineAndOffset(((TextPoint)point).Line, ((TextPoint)point).LineCharOffset, extend);
        public void GotoLine(int line, bool select) => MoveToLineAndOffset(line, 1, select);
    }
}
