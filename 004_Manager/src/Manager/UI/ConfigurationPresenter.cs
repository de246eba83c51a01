/*
 * Drives a ConfigurationForm for one object tree. Each PersistentObject gets a TreeNode, with an
 * IParent's children below it and, where children aren't fixed, a trailing ".." add node. The
 * selected node's object shows in the property grid. Tree events, toolbar buttons and the context
 * menu all lead to a few commands: add, edit, delete, cut, copy, paste, move and drop. Structural
 * changes go through the UndoManager, and after each do, undo or redo OnSelectionChanged resets
 * the property grid and the button states. Pressing OK validates every object in the tree, and any
 * message keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Manager.Editors;
using Manager.Initialisers;
using Manager.UndoableActions;
using Model;

namespace Manager.UI
{
    /// <summary>
    /// Edits an object's tree in a ConfigurationForm: every change to the tree is an undoable action.
    /// </summary>
    public class ConfigurationPresenter
    {
        private readonly ConfigurationForm _form;
        private readonly PersistentObject _root;
        private readonly string _driverName;
        private readonly UndoManager _undoManager = new UndoManager();

        public ConfigurationPresenter(ConfigurationForm form, PersistentObject obj, string driverName)
        {
            _form = form;
            _root = obj;
            _driverName = driverName;

            var treeView = _form.treeView;
            // The form's Graphics sets the icon size from its DPI. IconsImageList caches the list
            // on its first call, so later forms get that first size.
            treeView.ImageList = IconsImageList.GetImageList(_form.CreateGraphics());
            treeView.Nodes.Add(CreateNode(obj));
            treeView.ExpandAll();
            treeView.SelectedNode = treeView.Nodes[0];
            _form.propertyGrid.SelectedObject = obj;
            try
            {
                _form.propertyGrid.SetHelpHeight(4);
            }
            catch (NullReferenceException)
            {
                // This property grid has no resizable help pane.
            }

            treeView.AfterSelect += (sender, args) => OnSelectionChanged();
            treeView.NodeMouseDoubleClick += (sender, args) => Edit(args.Node);
            // Enter would otherwise go to the form's AcceptButton and close it with OK. Marking
            // Enter as an input key lets KeyDown see it, so Enter edits the node instead.
            treeView.PreviewKeyDown += (sender, args) => args.IsInputKey |= args.KeyCode == Keys.Enter;
            treeView.KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Enter) Edit(treeView.SelectedNode);
                if (args.KeyCode == Keys.Delete) Delete();
            };
            treeView.NodeMouseClick += (sender, args) =>
            {
                if (args.Button != MouseButtons.Right) return;
                // A right click doesn't change SelectedNode on its own. Setting it here matters
                // because Cut, Copy, Paste and Delete all act on SelectedNode.
                treeView.SelectedNode = args.Node;
                var menu = new TreeContextMenu(args.Node)
                {
                    OnCutClick = (s, e) => Cut(), OnCopyClick = (s, e) => Copy(), OnPasteClick = (s, e) => Paste(), OnDeleteClick = (s, e) => Delete()
                };
                menu.Show(treeView, args.Location);
            };
            // The dragged TreeNode itself is the drag data, which DraggedNodes reads back with
            // GetData(typeof(TreeNode)).
            treeView.ItemDrag += (sender, args) => treeView.DoDragDrop(args.Item, DragDropEffects.Move);
            treeView.DragOver += OnDragOver;
            treeView.DragDrop += OnDragDrop;
            // Property grid edits go straight to the object, outside the undo manager. Every
            // node's text is then rebuilt from the root down.
            _form.propertyGrid.PropertyValueChanged += (sender, args) => UpdateNodeTexts(treeView.Nodes[0]);

            _form.cutButton.Click += (sender, args) => Cut();
            _form.copyButton.Click += (sender, args) => Copy();
            _form.pasteButton.Click += (sender, args) => Paste();
            _form.deleteButton.Click += (sender, args) => Delete();
            _form.topButton.Click += (sender, args) => Move(node => new MoveTopUndoableAction(node));
            _form.upButton.Click += (sender, args) => Move(node => new MoveUpUndoableAction(node));
            _form.downButton.Click += (sender, args) => Move(node => new MoveDownUndoableAction(node));
            _form.bottomButton.Click += (sender, args) => Move(node => new MoveBottomUndoableAction(node));
            _form.undoButton.Click += (sender, args) => _undoManager.Undo();
            _form.redoButton.Click += (sender, args) => _undoManager.ReDo();
            // One callback serves all three, so the grid and buttons follow each change; for
            // example, Undo turns off once nothing is left to undo.
            _undoManager.OnDo = _undoManager.OnUndo = _undoManager.OnRedo = OnSelectionChanged;
            _form.FormClosing += OnFormClosing;
            // Sets the button states before the form is first shown.
            OnSelectionChanged();
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            return _form.ShowDialog(owner);
        }

        private static TreeNode CreateNode(PersistentObject obj)
        {
            // The image key is the full type name, the same key IconsImageList uses when it adds
            // each type's icon.
            var node = new TreeNode { Tag = obj, ImageKey = obj.GetType().ToString(), SelectedImageKey = obj.GetType().ToString() };
            SetText(node);
            if (obj is IParent parent)
            {
                node.Nodes.AddRange(parent.Children.Select(CreateNode).ToArray());
                // The add node is always the last child, so Nodes.Count - 1 is the number of real
                // children and the index a new child takes. For example, 3 objects plus ".." give
                // 4 nodes, and a new child goes at index 3.
                if (!parent.FixedChildren)
                    node.Nodes.Add(new TreeNode("..") { Tag = new AddNewObjectTag(), ImageKey = "placeholder", SelectedImageKey = "placeholder" });
            }
            return node;
        }

        private static void SetText(TreeNode node)
        {
            if (node.Tag is PersistentObject obj)
                node.Text = (obj as ITreeObject)?.Title ?? obj.GetDisplayName();
        }

        private static void UpdateNodeTexts(TreeNode node)
        {
            SetText(node);
            foreach (TreeNode child in node.Nodes)
                UpdateNodeTexts(child);
        }

        private void OnSelectionChanged()
        {
            var node = _form.treeView.SelectedNode;
            _form.propertyGrid.SelectedObject = node?.Tag as PersistentObject;
            // CanDelete also decides cut and every move: the node must sit under a parent whose
            // children aren't fixed, and it must not be the add node.
            var movable = node != null && node.CanDelete();
            _form.cutButton.Enabled = _form.deleteButton.Enabled = movable;
            _form.copyButton.Enabled = node != null && !node.IsAddNode();
            // CanPaste reads the clipboard on each call, which is why Copy calls
            // OnSelectionChanged afterwards to turn Paste on.
            _form.pasteButton.Enabled = node != null && node.CanPaste();
            // The first child can't go up.
            _form.topButton.Enabled = _form.upButton.Enabled = movable && node.Index > 0;
            // IsBottomNode is true for the last real child, since the node after it is "..", so
            // Down and Bottom turn off there.
            _form.downButton.Enabled = _form.bottomButton.Enabled = movable && !node.IsBottomNode();
            _form.undoButton.Enabled = _undoManager.CanUndo();
            _form.redoButton.Enabled = _undoManager.CanRedo();
        }

        private void Edit(TreeNode node)
        {
            if (node == null)
                return;
            if (node.IsAddNode())
            {
                AddObject(node.Parent);
                return;
            }
            // A type with no editor gives null, and null == true is false, so nothing happens. A
            // successful edit refreshes only this node's text and the grid.
            if (EditorFactory.GetEditor(node.Tag.GetType())?.Edit(node.Tag, _form) == true)
            {
                SetText(node);
                _form.propertyGrid.Refresh();
            }
        }

        private void AddObject(TreeNode parentNode)
        {
            var parent = (IParent)parentNode.Tag;
            // This asks for the type allowed at the position the new object will take, just before
            // the add node.
            var childType = parent.GetChildType(parentNode.Nodes.Count - 1);
            // If the selector returns no PersistentObject, nothing is added.
            if (!(new ObjectSelectorPresenter().SelectObject(childType) is PersistentObject obj))
                return;
            var initialiser = InitialiserFactory.GetInitialiser(obj.GetType());
            // Types with no initialiser are added as they are. An initialiser that returns false
            // abandons the add.
            if (initialiser != null && !initialiser.Initialise(obj, _form, _driverName))
                return;
            Add(parentNode, obj);
        }

        private void Add(TreeNode parentNode, PersistentObject obj)
        {
            var node = CreateNode(obj);
            // The new subtree is expanded before it joins the tree, so pasted or added children
            // show at once.
            node.ExpandAll();
            _undoManager.Do(new ObjectSelectionUndoableAction(new AddObjectUndoableAction(node, (IParent)parentNode.Tag, parentNode), _form.treeView, node));
        }

        private void Delete()
        {
            var node = _form.treeView.SelectedNode;
            if (node != null && node.CanDelete())
                _undoManager.Do(new ObjectSelectionUndoableAction(new DeleteObjectUndoableAction(node), _form.treeView, node.NextNode ?? node.Parent));
        }

        private void Copy()
        {
            if (_form.treeView.SelectedNode?.Tag is PersistentObject obj)
                PDClipBoard.SendObjectToClipboard(obj);
            OnSelectionChanged();
        }

        private void Cut()
        {
            if (_form.treeView.SelectedNode?.CanDelete() != true)
                return;
            // CanDelete is checked before Copy, so nothing reaches the clipboard unless the node
            // will also be deleted.
            Copy();
            Delete();
        }

        private void Paste()
        {
            var node = _form.treeView.SelectedNode;
            if (node == null || !node.CanPaste())
                return;
            var obj = PDClipBoard.GetObjectFromClipboard();
            // UpdateGUID runs on every IHasGuid in the pasted subtree, the root included, before
            // it joins the tree.
            foreach (var hasGuid in Descendants(obj).OfType<IHasGuid>())
                hasGuid.UpdateGUID();
            // The target is the selected node if it takes children, otherwise its parent. This
            // matches the target whose last-position child type CanPaste checked.
            Add(node.PasteTarget(), obj);
        }

        private void Move(Func<TreeNode, IUndoableAction> createAction)
        {
            var node = _form.treeView.SelectedNode;
            // Move checks only CanDelete. Whether the node is already first or last is left to the
            // button states set in OnSelectionChanged.
            if (node == null || !node.CanDelete())
                return;
            _undoManager.Do(new ObjectSelectionUndoableAction(createAction(node), _form.treeView, node));
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            var (source, target) = DraggedNodes(e);
            // With Effect None the cursor shows no-drop; OnDragDrop repeats the check anyway.
            e.Effect = CanMove(source, target) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            var (source, target) = DraggedNodes(e);
            if (CanMove(source, target))
                _undoManager.Do(new ObjectSelectionUndoableAction(new MoveUndoableAction(source, target), _form.treeView, source));
        }

        /// <summary>The node being dragged and the node under the pointer.</summary>
        private (TreeNode, TreeNode) DraggedNodes(DragEventArgs e)
        {
            // e.X and e.Y are screen coordinates, so they are converted before hit-testing.
            // GetNodeAt gives null over empty space, and CanMove then refuses the drop.
            var target = _form.treeView.GetNodeAt(_form.treeView.PointToClient(new System.Drawing.Point(e.X, e.Y)));
            return (e.Data.GetData(typeof(TreeNode)) as TreeNode, target);
        }

        /// <summary>Whether a node may be dropped before the target: into a parent that takes it, not into itself.</summary>
        private static bool CanMove(TreeNode source, TreeNode target)
        {
            // The target needs a parent that takes children, so dropping onto the root, which has
            // no parent, is refused.
            if (source == null || target == null || source == target || !source.CanDelete() || !(target.Parent?.Tag is IParent parent) || parent.FixedChildren)
                return false;
            // Walks up from the target. If it meets the source, the drop would put a node inside
            // its own subtree: dragging A onto C in A/B/C visits C, then B, then A, and stops.
            for (var ancestor = target; ancestor != null; ancestor = ancestor.Parent)
                if (ancestor == source)
                    return false;
            // For the ".." node, Index is the number of real children, so dropping on it checks
            // the type for the end slot.
            return parent.GetChildType(target.Index).IsInstanceOfType(source.Tag);
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only an OK close is validated; Cancel and the window's close box close at once.
            if (_form.DialogResult != DialogResult.OK)
                return;
            // Each IValidate in the tree is checked against the root, which is passed as null when
            // the root isn't an ITreeObject. The label text is replaced each time, so it is
            // emptied once validation passes.
            var messages = Descendants(_root).OfType<IValidate>().SelectMany(v => v.Validate(_root as ITreeObject)).ToList();
            _form.messages.Text = string.Join(Environment.NewLine, messages);
            if (messages.Count > 0)
            {
                // Cancelling the close and resetting DialogResult together keep the dialog open,
                // so the user can fix the tree and press OK again.
                e.Cancel = true;
                _form.DialogResult = DialogResult.None;
            }
        }

        /// <summary>
        /// Yields depth-first, each object before its children, and lazily, one object at a time.
        /// </summary>
        private static IEnumerable<PersistentObject> Descendants(PersistentObject obj)
        {
            yield return obj;
            if (obj is IParent parent)
                foreach (var descendant in parent.Children.SelectMany(Descendants))
                    yield return descendant;
        }
    }
}
