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
        /// Looks only at the first node: -1 when its text starts with "1_", otherwise 1, never 0.
        /// </summary>
        public int Compare(object thisObj, object otherObj)
        {
            if ((thisObj as TreeNode).Text.StartsWith("1_"))
                return -1;
            else
                return 1;
        }


    }
}
