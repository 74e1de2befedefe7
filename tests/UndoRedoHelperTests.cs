/*
 * Exercises the undo/redo helper end to end. Each test starts a fresh program state through Host,
 * renames the first pump in write sessions, then checks the pump's name, the toolbar buttons and
 * the backward and forward counts of the current access's undo stack. The last test checks the
 * bounded step ring alone, without any model.
 */
namespace torneTec.EIF.Datamanager.Palladion.Tests
{
  using System;
  using System.Threading;
  using System.Windows.Forms;

  using TorneTec.Hbc.Data;
  using Xunit;

  public class UndoRedoHelperTests
  {
    [Fact]
    public void ToolbarButtonsFollowTheHistoryAndUndoAndRedoOnClick()
    {
      ProgramState programState = Host.Start();
      Access access = programState.CurrentAccessInstance;
      ToolStripButton undo = new ToolStripButton("Undo");
      ToolStripButton redo = new ToolStripButton("Redo");
      Host.Helper.InitUndoRedoControls(undo, redo);
      // Before any change there is nothing to undo.
      Assert.False(undo.Enabled);

      Host.RenameFirstPump("P9");
      Assert.True(undo.Enabled);
      // The tooltip carries the text of the step the button would undo.
      Assert.Equal("Name of 1 Pump", undo.ToolTipText);
      Assert.False(redo.Enabled);

      undo.PerformClick();
      // Undoing the only rename restores P1, the name the loaded model gives the first pump.
      Assert.Equal("P1", Host.NameOfFirstPump(access));
      Assert.False(undo.Enabled);
      Assert.True(redo.Enabled);
      Assert.Equal("Name of 1 Pump", redo.ToolTipText);

      redo.PerformClick();
      Assert.Equal("P9", Host.NameOfFirstPump(access));
      Assert.True(undo.Enabled);

      // Without a current access both buttons are disabled, whatever the history holds.
      programState.CurrentAccessInstance = null;
      Assert.False(undo.Enabled);
      Assert.False(redo.Enabled);

      programState.CurrentAccessInstance = access;
      // The position is read before the undo click, so ClearRedo below works relative to it.
      int position = Host.Helper.GetCurrentPosition(true);
      undo.PerformClick();
      Assert.True(undo.Enabled);
      Assert.False(redo.Enabled);

      Host.Helper.ClearRedo(position - 1);
      Assert.False(undo.Enabled);
      Assert.False(redo.Enabled);
    }

    [Fact]
    public void RollBackUndoesOrKeepsTheLaterSteps()
    {
      ProgramState programState = Host.Start();
      Host.RenameFirstPump("P9");
      int position = Host.Helper.GetCurrentPosition(false);
      Host.RenameFirstPump("P10");
      Host.RenameFirstPump("P11");

      // A target of -1 undoes nothing, so P11 stays.
      Host.Helper.PerformUndoClearRedo(-1);
      Assert.Equal("P11", Host.NameOfFirstPump(programState.CurrentAccessInstance));
      // Undoing down to the saved position restores P9 and discards the undone steps, leaving no
      // redo.
      Host.Helper.PerformUndoClearRedo(position);
      Assert.Equal("P9", Host.NameOfFirstPump(programState.CurrentAccessInstance));
      AssertHistory(programState, position, 0);

      Host.RenameFirstPump("P12");
      Host.RenameFirstPump("P13");
      // ClearRedo keeps the current values and trims the history back to position steps.
      Host.Helper.ClearRedo(position);
      Assert.Equal("P13", Host.NameOfFirstPump(programState.CurrentAccessInstance));
      AssertHistory(programState, position, 0);

      Host.Helper.ClearUndo();
      // Runs on its own thread with a ten-second join, so a hang after ClearUndo fails the test
      // instead of stalling it; with the history emptied, P13 stays.
      Thread rollBack = new Thread(() => Host.Helper.PerformUndoClearRedo(position)) { IsBackground = true };
      rollBack.Start();
      Assert.True(rollBack.Join(TimeSpan.FromSeconds(10)));
      Assert.Equal("P13", Host.NameOfFirstPump(programState.CurrentAccessInstance));

      Access dataKernel;
      Access dataManagement;
      Host.Datamanager.GetNewDataModelInstance(out dataKernel, out dataManagement);
      programState.CurrentAccessInstance = dataManagement;
      // A fresh data model instance has no history, which the helper reports as -1.
      Assert.Equal(-1, Host.Helper.GetCurrentPosition(false));
    }

    [Fact]
    public void ClearUndoDropsTheHistoryAndKeepsTheValues()
    {
      ProgramState programState = Host.Start();
      Host.RenameFirstPump("P9");
      Host.RenameFirstPump("P10");

      Host.Helper.ClearUndo();

      AssertHistory(programState, 0, 0);
      Assert.Equal("P10", Host.NameOfFirstPump(programState.CurrentAccessInstance));
    }

    [Fact]
    public void ClearRedoInAWriteSessionDropsItsChangesFromTheHistoryAndGoesOnInANewTransaction()
    {
      ProgramState programState = Host.Start();
      Container flags = Host.Flags(SessionFlags.Write);
      Container handle = Host.Datamanager.GetHandle("Test", "Test session", flags);
      IAccessTransaction transaction = handle.Get<IAccessTransaction>();
      Host.Rename(handle, "P9");

      // Clearing redo inside an open write session removes the pending rename from the history and
      // gives the handle a new transaction.
      Host.Helper.ClearRedo(handle, flags);
      AssertHistory(programState, 0, 0);
      Assert.NotSame(transaction, handle.Get<IAccessTransaction>());

      Host.Rename(handle, "P10");
      // Disposing the handle ends the new transaction, which adds exactly one step.
      handle.Dispose();
      AssertHistory(programState, 1, 0);
      Assert.Equal("P10", Host.NameOfFirstPump(programState.CurrentAccessInstance));
    }

    [Fact]
    public void LastTransactionNameIsTheTextOfTheLastStep()
    {
      Host.Start();
      // With no steps yet, the name is the empty string.
      Assert.Equal(string.Empty, Host.Helper.GetLastTransactionName());

      Host.RenameFirstPump("P9");
      Assert.Equal("Name of 1 Pump", Host.Helper.GetLastTransactionName());
    }

    [Fact]
    public void RingKeepsTheNewestStepsAndDropsRedoStepsOnAdd()
    {
      // The ring holds at most two steps.
      ForwardBackwardExt<string> ring = new ForwardBackwardExt<string>(2);
      int changes = 0;
      ring.Changed += (sender, e) => changes++;

      ring.Add("a");
      ring.Add("b");
      ring.Add("c");
      Assert.Equal(2, ring.BackwardCount);
      // Three adds into two slots drop the oldest step, a.
      Assert.Equal("b", ring[-2]);
      // Moving past the stored steps, and index 0, throw exactly Exception, since xUnit's Throws
      // rejects subclasses.
      Assert.Throws<Exception>(() => ring.Move(-3));
      Assert.Throws<Exception>(() => ring.Move(1));
      Assert.Throws<Exception>(() => ring[0]);

      ring.Move(-1);
      Assert.Equal("c", ring[+1]);
      // Adding after a step back drops the redo step c.
      ring.Add("d");
      Assert.Equal(0, ring.ForwardCount);
      Assert.Equal("d", ring[-1]);
      Assert.Equal("b", ring[-2]);

      ring.Move(-2);
      ring.ClearRedo();
      Assert.Equal(0, ring.BackwardCount + ring.ForwardCount);
      // Seven Changed events: three adds, Move(-1), add d, Move(-2) and ClearRedo; the throwing
      // calls raise none.
      Assert.Equal(7, changes);
    }

    /// <summary>
    /// Checks the undoable (backward) and redoable (forward) step counts of the current access's
    /// undo stack.
    /// </summary>
    private static void AssertHistory(ProgramState programState, int backwardCount, int forwardCount)
    {
      Assert.Equal(backwardCount, programState.GetUndoStack(programState.CurrentAccessInstance).BackwardCount);
      Assert.Equal(forwardCount, programState.GetUndoStack(programState.CurrentAccessInstance).ForwardCount);
    }
  }
}
