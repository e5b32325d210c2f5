/*
 * Provides a TreeView with three-state check boxes drawn as state images, where StateImageIndex 0,
 * 1 and 2 follow the State enum. A click on the state image or the Space key toggles a node,
 * copies its new state down to all descendants, then recomputes each ancestor up to the root. A
 * parent becomes Checked or Unchecked only when every descendant agrees; otherwise it becomes
 * Mixed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Linq;

namespace Installer
{
    public class TriStateTreeView : TreeView
    {
        /// <summary>
        /// Hides TreeView.CheckBoxes, so the native check boxes stay off. It only decides in
        /// OnHandleCreated whether the state images are built, and it must be set before the handle
        /// exists.
        /// </summary>
        public bool CheckBoxes { get; set; }

        public enum State
        {
            Unchecked,
            Checked,
            Mixed,
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (CheckBoxes)
            {
                // Images are added in State order, then the three disabled looks at indices 3 to
                // 5; the index of each image is its state.
                ImageList imageList = new ImageList();
                using (Graphics graphics = this.CreateGraphics())
                {
                    Size imageSize = CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.UncheckedNormal);
                    imageList.Images.Add(GetStateImage(CheckBoxState.UncheckedNormal, imageSize));
                    imageList.Images.Add(GetStateImage(CheckBoxState.CheckedNormal, imageSize));
                    imageList.Images.Add(GetStateImage(CheckBoxState.MixedNormal, imageSize));
                    imageList.Images.Add(GetStateImage(CheckBoxState.UncheckedDisabled, imageSize));
                    imageList.Images.Add(GetStateImage(CheckBoxState.CheckedDisabled, imageSize));
                    imageList.Images.Add(GetStateImage(CheckBoxState.MixedDisabled, imageSize));
                }
                this.StateImageList = imageList;
            } 
            // Runs each time the handle is created, so any checks set earlier are reset to
            // Unchecked.
            CheckAll(State.Unchecked);
        }

        /// <summary>
        /// Centres the glyph in a 16x16 bitmap using integer division; for example, a 13x13 glyph
        /// gives an offset of (16-13)/2 = 1 on each axis.
        /// </summary>
        private static Image GetStateImage(CheckBoxState state, Size imageSize)
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                CheckBoxRenderer.DrawCheckBox(graphics, new Point( ( 16 - imageSize.Width ) / 2, ( 16 - imageSize.Height ) / 2), state);
            }
            return bitmap;
        }

        internal void CheckAll(State state)
        {
            UpdateChildren(Nodes, (int)state);
        }

        /// <summary>
        /// Sets only this node, leaving its children unchanged, then recomputes its ancestors.
        /// </summary>
        internal void Check(TreeNode node, State state)
        {
            node.StateImageIndex = (int)state;
            UpdateParent(node);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (MouseButtons.Left == e.Button)
            {
                TreeViewHitTestInfo hitTest = HitTest(e.Location);
                if (null != hitTest.Node && hitTest.Location == TreeViewHitTestLocations.StateImage)
                {
                    TreeNode node = hitTest.Node;
                    // Unchecked and Mixed both become Checked. Indices 3 to 5 match no case, so
                    // the node keeps its state, but that state is still copied to its children.
                    switch (node.StateImageIndex)
                    {
                        case 0:
                        case 2:
                            node.StateImageIndex = 1;
                            break;
                        case 1:
                            node.StateImageIndex = 0;
                            break;
                    }
                    UpdateChildren(node.Nodes, node.StateImageIndex);
                    UpdateParent(node);
                }
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Keys.Space == e.KeyCode && null != SelectedNode)
            {
                TreeNode node = SelectedNode;
                switch (node.StateImageIndex)
                {
                    case 0:
                    case 2:
                        node.StateImageIndex = 1;
                        break;
                    case 1:
                        node.StateImageIndex = 0;
                        break;
                }
                UpdateChildren(node.Nodes, node.StateImageIndex);
                UpdateParent(node);
            }
        }
        private void UpdateChildren(TreeNodeCollection nodes, int state)
        {
            foreach (TreeNode node in nodes)
            {
                node.StateImageIndex = state;
                if (0 != node.Nodes.Count)
                    UpdateChildren(node.Nodes, state);
            }
        }
        /// <summary>
        /// A Mixed child makes the parent Mixed at once. Otherwise the whole subtree is tested, so
        /// a checked child with an unchecked grandchild makes the parent Mixed. The recursion then
        /// continues upward until a node has no parent.
        /// </summary>
        public void UpdateParent(TreeNode node)
        {
            TreeNode parent = node.Parent;
            if (null != parent)
            {
                if (2 == node.StateImageIndex)
                    parent.StateImageIndex = 2;
                else if (IsChildrenChecked(parent))
                    parent.StateImageIndex = 1;
                else if (IsChildrenUnchecked(parent))
                    parent.StateImageIndex = 0;
                else
                    parent.StateImageIndex = 2;
                UpdateParent(parent);
            }
        }
        public static bool IsChildrenChecked(TreeNode parent)
        {
            return IsAllChildrenSame(parent, 1);
        }

        public static bool IsChildrenUnchecked(TreeNode parent)
        {
            return IsAllChildrenSame(parent, 0);
        }

        /// <summary>
        /// Recursive over all descendants; a node without children satisfies All on an empty
        /// sequence, so only its own index counts.
        /// </summary>
        public static bool IsAllChildrenSame(TreeNode parent, int state)
        {
            return parent.Nodes.Cast<TreeNode>().All(node => state == node.StateImageIndex && (0 == node.Nodes.Count || IsAllChildrenSame(node, state)));
        }
    }
}
