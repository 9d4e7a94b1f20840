using System.Collections.Generic;

namespace DraroLio
{
    /// <summary>A paragraph as it was read: its Word range and its text at that time.</summary>
    internal class ParaRef
    {
        public object Range;
        public string Text;
    }

    /// <summary>One mistake as the lists and the pane hold it.</summary>
    internal class ErrorItem
    {
        public ParaRef Para;
        public int ParaIndex;
        public string Word;
        public List<string> Suggestions = new List<string>();
        /// <summary>Which bounded occurrence of Word in the paragraph it is (see WordDoc.OccurrenceIndex).</summary>
        public int Occurrence;
        public string Kind = "spelling";
        public string Message;
        public string Label;
        /// <summary>The TextItem it came from, in Excel and PowerPoint.</summary>
        public object Loc;
        public int Start;
        public int End;
        public bool Done;
        /// <summary>Deep-check findings can't be added to the dictionary.</summary>
        public bool CanLearn = true;

        public bool IsSpelling { get { return Kind == "spelling"; } }
        public bool IsDeep { get { return !CanLearn; } }
    }
}
