// Stand-in for AddFlow3Lib, the object model of the AddFlow 3 ActiveX diagram control, which
// can't be had here. Only the members SyneTor's WorkflowGraphicHost uses.
using System.Collections.Generic;
using System.Drawing;

namespace AddFlow3Lib
{
    public class afNode
    {
        private readonly afLinks outLinks = new afLinks();

        public bool Selected { get; set; }
        public bool Selectable { get; set; }
        public bool Sizeable { get; set; }
        public bool Hidden { get; set; }
        public int UserData { get; set; }
        public string Text { get; set; }
        /// <summary>A Windows colour, 0x00BBGGRR.</summary>
        public int DrawColor { get; set; }
        public int DrawWidth { get; set; }
        public Rectangle Bounds { get; set; }

        public afLinks OutLinks
        {
            get { return outLinks; }
        }
    }

    public class afLink
    {
        public string Tag { get; set; }
        public string Text { get; set; }
        public afNode Org { get; set; }
        public afNode Dst { get; set; }
    }

    /// <summary>Nodes counted from 1, as in the control.</summary>
    public class afNodes
    {
        internal readonly List<afNode> List = new List<afNode>();

        public int Count
        {
            get { return List.Count; }
        }

        public afNode Item(int index)
        {
            return List[index - 1];
        }

        public void Clear()
        {
            List.Clear();
        }
    }

    /// <summary>Links counted from 1, as in the control.</summary>
    public class afLinks
    {
        internal readonly List<afLink> List = new List<afLink>();

        public int Count
        {
            get { return List.Count; }
        }

        public afLink Item(int index)
        {
            return List[index - 1];
        }
    }
}
