using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace DILMDeploymentUtility
{
    public class PartialTreeNode : TreeNode
    {
        private bool _partialCheck;
        /// <summary>
        /// Kept apart from the base Checked state; nothing in this class sets or reads it, so
        /// callers own its meaning.
        /// </summary>
        public bool PartialCheck
        {
            get { return _partialCheck; }
            set { _partialCheck = value; }
        }

        public PartialTreeNode(string text)
            : base(text)
        {

        }

        public void DrawNode(Graphics g, Rectangle bounds)
        {
            TextRenderer.DrawText(g, Text, NodeFont ?? Control.DefaultFont, bounds, ForeColor.IsEmpty ? SystemColors.WindowText : ForeColor);
        }
    }

    public class NodeSorter : IComparer
    {
        /// <summary>
        /// Nodes whose text starts with "1_" come first, then projects (image 1) before scripts,
        /// then by text: the order in which a folder's artifacts are added. Both nodes are
        /// weighed, so the order does not depend on the sort that runs it.
        /// </summary>
        public int Compare(object thisObj, object otherObj)
        {
            TreeNode thisNode = (TreeNode)thisObj, otherNode = (TreeNode)otherObj;
            int order = otherNode.Text.StartsWith("1_").CompareTo(thisNode.Text.StartsWith("1_"));
            if (order == 0)
                order = otherNode.ImageIndex.CompareTo(thisNode.ImageIndex);
            return order != 0 ? order : string.Compare(thisNode.Text, otherNode.Text);
        }


    }
}
