/*
 * Drives the configuration editor's WinForms side without a user. The tree tests put actions under
 * a new DirectPrinterQueue, let ConfigurationPresenter fill a ConfigurationForm from it, and then
 * check the tree and the model objects against each other after undoable edits, fixed-parent rules
 * and an OK with errors. The dialog tests start a WinForms timer before a modal ShowDialog. The
 * timer's single tick runs inside the dialog's loop, works on the last open form and then closes
 * it. The last test checks which classes the reflection factories find.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Manager;
using Manager.Editors;
using Manager.Initialisers;
using Manager.TypeEditors.IntervalTypeEditor;
using Manager.TypeEditors.RulesEditor;
using Manager.UI;
using Manager.UndoableActions;
using Model;
using Model.Actions;
using Model.Queues;
using Model.RulesEngine;
using Model.Triggers;
using Xunit;

namespace Tests
{
    [Collection("Spooler")] // its forms and the spooler tests' driver dialog share the font engine, which is not safe across threads
    public class ManagerTests
    {
        /// <summary>
        /// The presenter is not kept, because the tests need only what its constructor puts into
        /// the form. After it runs, the form's treeView holds one root node for the queue.
        /// </summary>
        private static (ConfigurationForm, DirectPrinterQueue) Editor(params PersistentObject[] actions)
        {
            var queue = new DirectPrinterQueue { Children = actions.ToList() };
            var form = new ConfigurationForm();
            new ConfigurationPresenter(form, queue, null);
            return (form, queue);
        }

        private static string[] Titles(TreeNode node) => node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();

        private static string[] Titles(IParent parent) => parent.Children.Cast<ITreeObject>().Select(c => c.Title).ToArray();

        [Fact]
        public void UndoableActionsChangeTheTreeAndTheObjectsTogether()
        {
            var group = new ActionGroup { Title = "Group" };
            var (form, queue) = Editor(new WriteFile { Title = "A" }, new WriteFile { Title = "B" }, new WriteFile { Title = "C" }, group);
            var root = form.treeView.Nodes[0];
            var undo = new UndoManager();
            // Every parent node lists its children followed by one ".." entry, so the tree's
            // titles must equal the model's titles plus "..".
            void Check(params string[] expected)
            {
                Assert.Equal(expected, Titles(queue));
                Assert.Equal(expected.Concat(new[] { ".." }), Titles(root));
            }

            // Each action takes the node at its current index. MoveDown on A swaps it with B,
            // MoveBottom then sends B to the end, MoveTop lifts Group to the front, and MoveUp
            // puts C above A.
            undo.Do(new MoveDownUndoableAction(root.Nodes[0]));
            Check("B", "A", "C", "Group");
            undo.Do(new MoveBottomUndoableAction(root.Nodes[0]));
            Check("A", "C", "Group", "B");
            undo.Do(new MoveTopUndoableAction(root.Nodes[2]));
            Check("Group", "A", "C", "B");
            undo.Do(new MoveUpUndoableAction(root.Nodes[2]));
            Check("Group", "C", "A", "B");
            undo.Do(new DeleteObjectUndoableAction(root.Nodes[1]));
            Check("Group", "A", "B");
            undo.Do(new AddObjectUndoableAction(new TreeNode("D") { Tag = new WriteFile { Title = "D" } }, queue, root));
            Check("Group", "A", "B", "D");

            var groupNode = root.Nodes[0];
            // Moving A onto the group's only node, its ".." entry, takes A out of the root and
            // makes it the group's first child in both the tree and the model.
            undo.Do(new MoveUndoableAction(root.Nodes[1], groupNode.Nodes[0]));
            Check("Group", "B", "D");
            Assert.Equal(new[] { "A" }, Titles(group));
            Assert.Equal(new[] { "A", ".." }, Titles(groupNode));

            // Undo works newest first, so these two undos reverse the move into the group and then
            // the add of D.
            undo.Undo();
            undo.Undo();
            Check("Group", "A", "B");
            Assert.Empty(group.Children);
            undo.Undo();
            undo.Undo();
            undo.Undo();
            undo.Undo();
            undo.Undo();
            Check("A", "B", "C", "Group");
            Assert.False(undo.CanUndo());
            // Redo replays the oldest undone actions first. MoveDown gives B, A, C, Group, and
            // MoveBottom then gives A, C, Group, B.
            undo.ReDo();
            undo.ReDo();
            Check("A", "C", "Group", "B");
        }

        [Fact]
        public void AFixedParentTakesNoChangesToItsChildren()
        {
            var accumulate = new Accumulate { Children = { new TriggerList(), new ActionGroup() } };
            var (form, _) = Editor(new WriteFile(), accumulate);
            var accumulateNode = form.treeView.Nodes[0].Nodes[1];

            // A fixed parent shows exactly its two slots and no ".." entry, and its slots cannot
            // be deleted. The action group inside it still offers an add node, and the sibling
            // write action stays deletable.
            Assert.Equal(2, accumulateNode.Nodes.Count);
            Assert.False(accumulateNode.Nodes[0].CanDelete());
            Assert.True(accumulateNode.Nodes[1].Nodes[0].IsAddNode());
            Assert.True(form.treeView.Nodes[0].Nodes[0].CanDelete());
            // Accumulate counts as the bottom node even though the root's ".." entry follows it.
            // Building a move-down for a bottom node throws in the constructor.
            Assert.True(accumulateNode.IsBottomNode());
            Assert.Throws<ApplicationException>(() => new MoveDownUndoableAction(accumulateNode));
        }

        [Fact]
        public void OkStaysOpenWhileTheTreeIsInvalid()
        {
            var logMessage = new LogMessage { Message = "" };
            var (form, _) = Editor(new Accumulate { Children = { new TriggerList(), new ActionGroup() } }, logMessage);
            // The form is shown modelessly, so Close with OK runs the form's own closing checks,
            // and the form has to be disposed by hand.
            form.Show();
            try
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
                Assert.True(form.Visible);
                // Both errors are listed together, one for the accumulate's empty trigger list and
                // one for the log message's empty text.
                Assert.Contains("requires at least one trigger", form.messages.Text);
                Assert.Contains("Message proprty in the Log Message action cannot be empty", form.messages.Text);
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void RenameRefusesTheNameOfAnotherPrinter()
        {
            SpoolerTests.SpoolTool("add-printer", "Reception");
            var presenter = new RenamePrinterPresenter("Lobby");
            var refused = false;
            var timer = new Timer { Interval = 200 };
            // A WinForms timer ticks on the UI thread, so this handler runs inside the modal loop
            // of ShowDialog below. Stopping the timer first keeps it to one tick.
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                var form = Application.OpenForms.Cast<Form>().Last();
                var textBox = form.Controls[0].Controls.OfType<TextBox>().Single();
                // The other printer's name in a different case must fail validation, so names are
                // compared without regard to case. A free name then lets the accept button close
                // the dialog with a true result.
                textBox.Text = "RECEPTION";
                refused = !form.ValidateChildren();
                textBox.Text = "Lobby West";
                ((Button)form.AcceptButton).PerformClick();
            };
            timer.Start();

            Assert.True(presenter.ShowDialog(null));
            Assert.True(refused);
        }

        [Fact]
        public void PropertyEditorsOpenOnTheValuesTheyEdit()
        {
            Assert.Equal(120, ((Interval)new IntervalEditorPresenter(new Interval(120, Interval.UnitOfMeasure.Seconds)).Interval).Every);

            var rules = new Rules { RulesCollection = {
                new Rule { VariableName = Rule.VariableNames.Color, Condition = Rule.Conditions.IsFalse },
                new Rule { VariableName = Rule.VariableNames.PowerShell, Condition = Rule.Conditions.IsFalse, Value = "$true" } } };
            var presenter = new RulesFormPresenter(rules);
            bool[] valueShown = null;
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                var form = (RulesForm)Application.OpenForms.Cast<Form>().Last();
                // Each rule gets its own panel whose third control holds the value. The Color rule
                // with IsFalse hides it, and the PowerShell rule shows its script, giving false
                // then true.
                valueShown = form.rulesPanel.Controls.Cast<Control>().Select(panel => panel.Controls[2].Visible).ToArray();
                form.Close();
            };
            timer.Start();
            presenter.ShowDialog();

            Assert.Equal(new[] { false, true }, valueShown);
        }

        [Fact]
        public void FactoriesFindTheClassesForEachType()
        {
            // Sorting the returned instances' types by name makes the expected list independent of
            // discovery order.
            Assert.Equal(new[] { typeof(DirectPrinterQueue), typeof(NamedPipeQueue), typeof(StandardQueue) },
                ObjectDiscovery.GetObjectsOfType(typeof(IQueue)).Select(o => o.GetType()).OrderBy(t => t.Name));
            Assert.Equal(6, ObjectDiscovery.GetObjectsOfType(typeof(ITrigger)).Count());
            Assert.DoesNotContain(ObjectDiscovery.GetObjectsOfType(typeof(IAction)), o => o is ITrigger || o is IQueue);
            Assert.IsType<StandardQueueInitialiser>(InitialiserFactory.GetInitialiser(typeof(StandardQueue)));
            Assert.IsType<ConditionalInitialiser>(InitialiserFactory.GetInitialiser(typeof(Conditional)));
            // A type without a dedicated initialiser or editor gives null.
            Assert.Null(InitialiserFactory.GetInitialiser(typeof(LogMessage)));
            Assert.IsType<RunAsEditor>(EditorFactory.GetEditor(typeof(RunAs)));
            Assert.Null(EditorFactory.GetEditor(typeof(WriteFile)));
        }
    }
}
