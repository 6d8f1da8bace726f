// Stand-in for AxAddFlow3Lib.AxAddFlow, the Windows Forms wrapper of the AddFlow 3 ActiveX
// diagram control, which can't be had here. Only the members SyneTor's WorkflowGraphicHost uses.
// LoadFile reads this stand-in's own plain XML diagram format:
//   <diagram>
//     <node id="review" x="20" y="20" width="160" height="70" text="Review" userData="101" />
//     <link src="review" dst="reviewers" tag="users" text="" />
//   </diagram>
// and the control paints each visible node as a box with its text, border colour and width,
// and each link as a line with its text.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using AddFlow3Lib;

namespace AxAddFlow3Lib
{
    /// <summary>
    /// Derives from UserControl, not from AxHost as a generated ActiveX wrapper does, so no ActiveX
    /// control is created and OnPaint below draws everything that shows.
    /// </summary>
    public class AxAddFlow : UserControl, ISupportInitialize
    {
        private readonly afNodes nodes = new afNodes();
        private readonly List<afLink> links = new List<afLink>();
        private bool repaint = true;

        public AxAddFlow()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        public bool MultiSel { get; set; }
        public bool CanReflexLink { get; set; }
        public bool CanMultiLink { get; set; }
        public bool Transparent { get; set; }
        public bool DisplayHandles { get; set; }
        /// <summary>
        /// Only stored here; on an AxHost wrapper, setting OcxState loads that saved state into the
        /// ActiveX control.
        /// </summary>
        public AxHost.State OcxState { get; set; }

        public bool Repaint
        {
            get { return repaint; }
            set
            {
                repaint = value;
                if (repaint)
                {
                    Invalidate();
                }
            }
        }

        public afNodes Nodes
        {
            get { return nodes; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void LoadFile(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            nodes.Clear();
            links.Clear();
            var byId = new Dictionary<string, afNode>();
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("node"))
            {
                var node = new afNode
                {
                    Text = element.GetAttribute("text"),
                    UserData = Number(element, "userData", 0),
                    DrawColor = Number(element, "drawColor", 0),
                    DrawWidth = Number(element, "drawWidth", 1),
                    Hidden = element.GetAttribute("hidden") == "true",
                    Selectable = true,
                    Sizeable = true,
                    Bounds = new Rectangle(Number(element, "x", 0), Number(element, "y", 0),
                                           Number(element, "width", 120), Number(element, "height", 60)),
                };
                byId[element.GetAttribute("id")] = node;
                nodes.List.Add(node);
            }
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("link"))
            {
                var link = new afLink
                {
                    Org = byId[element.GetAttribute("src")],
                    Dst = byId[element.GetAttribute("dst")],
                    Tag = element.GetAttribute("tag"),
                    Text = element.GetAttribute("text"),
                };
                link.Org.OutLinks.List.Add(link);
                links.Add(link);
            }
            if (repaint)
            {
                Invalidate();
            }
        }

        private static int Number(XmlElement element, string name, int otherwise)
        {
            string value = element.GetAttribute(name);
            return value.Length == 0 ? otherwise : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private static Point Centre(Rectangle bounds)
        {
            return new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!repaint)
            {
                return;
            }
            var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            foreach (afLink link in links)
            {
                if (link.Org.Hidden || link.Dst.Hidden)
                {
                    continue;
                }
                Point from = Centre(link.Org.Bounds), to = Centre(link.Dst.Bounds);
                e.Graphics.DrawLine(Pens.Black, from, to);
                if (!string.IsNullOrEmpty(link.Text))
                {
                    e.Graphics.DrawString(link.Text, Font, Brushes.Black, (from.X + to.X) / 2f, (from.Y + to.Y) / 2f, centred);
                }
            }
            foreach (afNode node in nodes.List)
            {
                if (node.Hidden)
                {
                    continue;
                }
                e.Graphics.FillRectangle(Brushes.White, node.Bounds);
                using (var pen = new Pen(ColorTranslator.FromWin32(node.DrawColor), Math.Max(1, node.DrawWidth)))
                {
                    e.Graphics.DrawRectangle(pen, node.Bounds);
                }
                e.Graphics.DrawString(node.Text ?? "", Font, Brushes.Black, node.Bounds, centred);
            }
        }
    }
}
