/*
 * Connects undo and redo tool strip items to the undo stack of whichever Access instance is
 * current, and supplies a fixed-capacity ring buffer that serves as such a stack. UndoRedoHelper
 * needs SetParentObject before any other member, because each one reaches the stack through the
 * stored program state. InitUndoRedoControls follows changes of the current Access instance, moves
 * its Changed subscription to that instance's stack, and refreshes the items' enabled state and
 * tooltips. GetCurrentPosition records a position and pauses item updates; PerformUndoClearRedo or
 * ClearRedo(int) later return to that position and resume updates. ForwardBackwardExt keeps a
 * cursor inside its buffer: entries before it can be undone, entries after it can be redone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.BasicDataStructures.Containers;
using torneTec.Common.Foundation.BasicDataStructures.Misc;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Datamanager.Palladion
{
    public class UndoRedoHelper : IFUndoRedo
    {
        /// <summary>
        /// Null until SetParentObject runs, so every member that reads CurrentAccessInstance throws
        /// NullReferenceException if called first.
        /// </summary>
        private IProgramState programState;
        /// <summary>
        /// When true, the stack change handler still computes state but leaves the tool strip items
        /// as they are. GetCurrentPosition sets it; PerformUndoClearRedo and ClearRedo(int) clear
        /// it.
        /// </summary>
        bool disableControlEnable = false;
        object baseObject;

        #region IFUndoRedo Members

        public object GetObject()
        {
            return this;
        }

        public void SetParentObject(object ProgramState)
        {
            this.programState = (IProgramState)ProgramState;
        }

        /// <summary>
        /// Returns the current backward count as a position marker, or -1 when the current instance
        /// has no stack. The marker is meant to be passed back to PerformUndoClearRedo or
        /// ClearRedo(int).
        /// </summary>
        public int GetCurrentPosition(bool disableControls)
        {
            disableControlEnable = disableControls;

            Access DataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(DataManager);
            if (fB == null)
                return -1;
            return fB.BackwardCount;
        }

        public void InitUndoRedoControls(object undoControl, object redoControl)
        {
            // Captured by every closure below and read at click time, not at registration, so
            // clicks always act on the stack of the instance that is current at that moment.
            IForwardBackwardExt<IUndoRedo> currentForwardBackward = null;

            ToolStripItem undoItem = (ToolStripItem)undoControl;
            undoItem.Click += delegate(Object i, EventArgs v) { DoUndo(currentForwardBackward); };
            ToolStripItem redoItem = (ToolStripItem)redoControl;
            redoItem.Click += delegate(Object i, EventArgs v) { DoRedo(currentForwardBackward); };

            // Undo uses [-1], the newest backward entry; redo uses [+1], which the indexer maps to
            // the entry at the cursor. Counts of zero leave the item disabled with a null tooltip.
            VoidFunctor<Object, ForwardBackwardChangedEventArgs<IUndoRedo>> fBEH
                = delegate(Object sender, ForwardBackwardChangedEventArgs<IUndoRedo> eA)
            {
                string undoTt = null;
                bool undoEnabled = false;
                string redoTt = null;
                bool redoEnabled = false;
                if (currentForwardBackward != null)
                {
                    if (currentForwardBackward.BackwardCount > 0)
                    {
                        undoEnabled = true;
                        undoTt = this.GetTransactionText(currentForwardBackward[-1]);
                    }
                    if (currentForwardBackward.ForwardCount > 0)
                    {
                        redoEnabled = true;
                        redoTt = this.GetTransactionText(currentForwardBackward[+1]);
                    }
                }
                if (disableControlEnable == false)
                {
                    undoItem.Enabled = undoEnabled;
                    undoItem.ToolTipText = undoTt;

                    redoItem.Enabled = redoEnabled;
                    redoItem.ToolTipText = redoTt;
                }
            };

            VoidFunctor<Object, PropertyChangedEventArgs<Access, bool>> currentAccessInstanceChangedEH
                = delegate(Object sender, PropertyChangedEventArgs<Access, bool> eA)
            {
                // Detach from the previous stack first; otherwise its changes would keep
                // overwriting the items after the instance switches.
                if (currentForwardBackward != null)
                {
                    currentForwardBackward.Changed -= fBEH;
                    currentForwardBackward = null;
                }
                Access access = this.programState.CurrentAccessInstance;
                if (access != null)
                {
                    currentForwardBackward = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(access);
                    if (currentForwardBackward != null)
                    {
                        currentForwardBackward.Changed += fBEH;
                    }
                }
                // Subscribing raises nothing, so refresh once by hand; the handler ignores both
                // arguments, so nulls are fine.
                fBEH(null, null);
            };

            {
                IProperty<Access, bool> instanceChanged = this.programState.CurrentAccessInstanceProperty;
                instanceChanged.Changed += currentAccessInstanceChangedEH;
                // Running the handler immediately binds the stack of the instance that is already
                // current at startup.
                currentAccessInstanceChangedEH(null, null);
                // Don't unregister it: only one current instance => only one program state, which will be destroyed at some point of time
            }
        }

        /// <summary>
        /// Runs real undo actions until BackwardCount falls back to oldPosition, then drops the
        /// redo entries. Example: oldPosition 3 and BackwardCount 5 give two undos, then ClearRedo.
        /// </summary>
        public void PerformUndoClearRedo(int oldPosition)
        {
            disableControlEnable = false;
            if (oldPosition < 0)
                return;

            Access DataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(DataManager);
            if (fB == null) return;

            while (oldPosition < fB.BackwardCount)
            {
                int backwardCount = fB.BackwardCount;
                this.DoUndo(fB);
                // An undo that is refused or fails leaves the count unchanged, and this break
                // keeps the loop from spinning forever.
                if (fB.BackwardCount == backwardCount)
                    break;
            }
            fB.ClearRedo();
        }

        /// <summary>
        /// Unlike PerformUndoClearRedo, this only moves the cursor without executing any undo.
        /// Example: oldPosition 3 and BackwardCount 5 give Move(-2), so two entries become redo
        /// entries and are then cleared.
        /// </summary>
        public void ClearRedo(int oldPosition)
        {
            disableControlEnable = false;
            if (oldPosition < 0)
                return;

            Access DataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(DataManager);
            if (fB == null) return;

            fB.Move(oldPosition - fB.BackwardCount);

            fB.ClearRedo();
        }

        /// <summary>
        /// Moving the cursor to the oldest entry turns every entry into a redo entry, so ClearRedo
        /// leaves the stack empty without undoing anything.
        /// </summary>
        public void ClearUndo()
        {
            Access DataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(DataManager);
            if (fB == null) return;

            fB.Move(-fB.BackwardCount);
            fB.ClearRedo();
        }

        /// <summary>
        /// handle is a container holding the open transaction and flags is a container holding
        /// SessionFlags. For a writable session the transaction is closed before the newest stack
        /// entry is dropped, and a new one is opened afterwards. Replace puts the new transaction
        /// into the same container, so callers holding that container see the new transaction.
        /// </summary>
        public void ClearRedo(object handle, object flags)
        {
            Access dataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(dataManager);
            if (fB == null)
                return;
            torneTec.EIF.Container container = (torneTec.EIF.Container)handle;
            torneTec.EIF.Container container2 = (torneTec.EIF.Container)flags;
            IAccessTransaction currentTransaction = container.Get<IAccessTransaction>();
            SessionFlags sessionFlags = container2.Get<SessionFlags>();

            if ((sessionFlags != SessionFlags.None) && ((sessionFlags & SessionFlags.Writable) == SessionFlags.Writable))
            {
                dataManager.TransactionAspect.EndWriteTransaction(currentTransaction);
            }

            // Move(-1) then ClearRedo discards the newest entry and anything after it without
            // reverting its changes.
            if (fB.BackwardCount >= 1)
            {
                fB.Move(-1);
                fB.ClearRedo();
            }

            if ((sessionFlags != SessionFlags.None) && ((sessionFlags & SessionFlags.Writable) == SessionFlags.Writable))
            {
                IAccessTransaction newTransaction;
                // The Restore flag picks the overload with a second true argument; both branches
                // swap the container entry the same way.
                if ((sessionFlags & SessionFlags.Restore) == SessionFlags.Restore)
                {
                    newTransaction = dataManager.TransactionAspect.StartWriteTransaction(true, true);
                    container.Replace(currentTransaction, newTransaction);
                }
                else
                {
                    newTransaction = dataManager.TransactionAspect.StartWriteTransaction(true);
                    container.Replace(currentTransaction, newTransaction);
                }
            }
        }

        /// <summary>
        /// Returns "" instead of null when there is no stack or nothing to undo.
        /// </summary>
        public string GetLastTransactionName()
        {
            Access DataManager = this.programState.CurrentAccessInstance;
            IForwardBackwardExt<IUndoRedo> fB = (IForwardBackwardExt<IUndoRedo>)programState.GetUndoStack(DataManager);
            if ((fB == null) || (fB.BackwardCount == 0))
                return "";
            return fB[-1].ToString();
        }
        #endregion

        public UndoRedoHelper(object baseObject)
        {
            this.baseObject = baseObject;
        }

        /// <summary>
        /// A null result clears the item's tooltip when no instance is current.
        /// </summary>
        private string GetTransactionText(IUndoRedo uR)
        {
            Access access = this.programState.CurrentAccessInstance;
            if (access == null)
            {
                return null;
            }
            TransactionAspect ta = access.TransactionAspect;
            return ta.GetShortDescription(uR);
        }


        /// <summary>
        /// Undoes the newest backward entry only if CanUndo allows it, with a five-second limit. A
        /// failure is only written to the console, and PerformUndoClearRedo detects it because
        /// BackwardCount stays the same.
        /// </summary>
        private void DoUndo(IForwardBackwardExt<IUndoRedo> fB)
        {
            IUndoRedo x = fB[-1];
            Access access = this.programState.CurrentAccessInstance;
            TransactionAspect ta = access.TransactionAspect;
            if ((x != null) && ta.CanUndo(x))
            {
                StopwatchExtended stopwatch = new StopwatchExtended("Undo");
                stopwatch.Start();
                Boolean undoResult = ta.TryUndo(x, TimeSpan.FromSeconds(5));
                stopwatch.Stop();
                StopwatchExtended.WriteInformationDefault(stopwatch);
                if (!undoResult)
                {
                    Console.WriteLine("The undo action has failed.");
                }
            }
        }

        /// <summary>
        /// Mirror of DoUndo for the entry at the cursor, using CanRedo and TryRedo with the same
        /// five-second limit.
        /// </summary>
        private void DoRedo(IForwardBackwardExt<IUndoRedo> fB)
        {
            IUndoRedo x = fB[+1];
            Access access = this.programState.CurrentAccessInstance;
            TransactionAspect ta = access.TransactionAspect;
            if ((x != null) && ta.CanRedo(x))
            {
                StopwatchExtended stopwatch = new StopwatchExtended("Redo");
                stopwatch.Start();
                Boolean redoResult = ta.TryRedo(x, TimeSpan.FromSeconds(5));
                stopwatch.Stop();
                StopwatchExtended.WriteInformationDefault(stopwatch);
                if (!redoResult)
                {
                    Console.WriteLine("The redo action has failed.");
                }
            }
        }
    }

    /// <summary>
    /// Implementation of the "IForwardBackward" interface.
    /// 
    /// Remark:
    ///     This has been copied from the library "torneTec.Common.Foundation.BasicDataStructures" to be able to move the "currentIndex" to any position.
    ///     This will then allow to replace the first element with a re-implemented transaction. 
    /// </summary>
    /// <typeparam name="T">Item type stored in the collection base.</typeparam>
    public class ForwardBackwardExt<T> : ForwardBackwardBase<T>, IForwardBackwardExt<T>
    {
        /// <summary>
        /// Capacity fixed by the constructor's size; it must be positive, because Mod divides by
        /// it.
        /// </summary>
        private int Size
        {
            get { return elements.Count; }
        }

        /// <summary>
        /// Slots are addressed through logical indices in the range 0 to 2*Size-1 and mapped to
        /// array positions with Mod(i, Size).
        /// </summary>
        IList<T> elements;
        /// <summary>
        /// Logical index of the next slot to write; it splits backward entries (before it) from
        /// forward entries (at and after it).
        /// </summary>
        int currentIndex;
        /// <summary>
        /// Logical index of the oldest entry still kept.
        /// </summary>
        int firstElementIndex;
        /// <summary>
        /// Backward plus forward entries; BackwardCount is derived from the two indices and
        /// ForwardCount from this.
        /// </summary>
        int elementCount;

        private T GetElement(int i)
        {
            return elements[Mod(i, Size)];
        }

        private void SetElement(int i, T v)
        {
            elements[Mod(i, Size)] = v;
        }

        /// <summary>
        /// Gives a non-negative remainder where % alone can be negative: Mod(-1, 4) is 3, while -1
        /// % 4 is -1.
        /// </summary>
        private int Mod(int i1, int i2)
        {
            int result = i1 % i2;
            if (result < 0) result += i2;
            return result;
        }

        /// <summary>
        /// Working modulo twice the size lets a full buffer differ from an empty one. With Size 4,
        /// firstElementIndex 2 and currentIndex 6, the result is 4 (full); working modulo 4 would
        /// give 0 (empty).
        /// </summary>
        private int Subtract(int i1, int i2)
        {
            return Mod(i1 - i2, 2 * Size);
        }

        private int Add(int i1, int i2)
        {
            return Mod(i1 + i2, 2 * Size);
        }

        /// <summary>
        /// Create a new forward-backward container object.
        /// </summary>
        /// <param name="size">Maximum number of elements that can be stored.</param>
        public ForwardBackwardExt(int size)
        {
            this.elements = new T[size];
            this.currentIndex = 0;
            this.firstElementIndex = 0;
            this.elementCount = 0;
        }

        /// <summary>
        /// Writes default(T) into each forward slot, which drops its reference, and lowers
        /// elementCount to BackwardCount. The event is raised after the lock is released.
        /// </summary>
        public void ClearRedo()
        {
            lock (this)
            {
                int forwardEndIndex = this.currentIndex + this.ForwardCount;
                for (int i = currentIndex; i < forwardEndIndex; i++)
                {
                    SetElement(i, default(T));
                    this.elementCount--;
                }
            }
            this.RaiseEvent(null);
        }

        /// <inheritdoc/>
        public override void Add(T v)
        {
            // Do not raise while holding this instance's lock
            lock (this)
            {
                // Count before eventually deleting old items
                this.elementCount = this.BackwardCount;

                // Save the current value and move one after
                this.SetElement(currentIndex, v);
                // Advance the cursor past the new entry. Any former forward entries were already
                // dropped from the count above, and their slots are overwritten by later adds.
                this.currentIndex = Add(currentIndex, 1);
                // A full buffer means the written slot was the oldest entry's slot, so the oldest
                // index advances too. Example: Size 3 with 3 backward entries keeps 3 entries, and
                // the oldest one is lost.
                if (elementCount == Size)
                {
                    // Oops: ring buffer is full => delete the first element
                    this.firstElementIndex = Add(firstElementIndex, 1);
                }
                else
                {
                    elementCount++;
                }
            }
            this.RaiseEvent(null);
        }

        /// <inheritdoc/>
        public override int BackwardCount
        {
            get
            {
                lock (this)
                {
                    // Always between 0 and Size, because Subtract already returns a non-negative
                    // value.
                    return Math.Abs(this.Subtract(currentIndex, firstElementIndex));
                }
            }
        }

        /// <inheritdoc/>
        public override int ForwardCount
        {
            get
            {
                lock (this)
                {
                    return elementCount - this.BackwardCount;
                }
            }
        }

        /// <inheritdoc/>
        public override T this[int i]
        {
            get
            {
                lock (this)
                {
                    if (i == 0)
                    {
                        // Make the indexing easy: always be 1 based, 0 is not allowed
                        throw new Exception("Index must not be 0");
                    }
                    else if (i > 0)
                    {
                        // Positive value: return the next - meaning we need to decrement since all forwards elements are defined as (i-1) = (i,i+1,...)
                        //                 and indexing want's to be 1 based
                        --i;
                    }
                    // The index is not checked against the counts: values beyond them wrap around
                    // the array and return whatever that slot holds.
                    return this.GetElement(currentIndex + i);
                } // lock it
            }
        }

        /// <inheritdoc/>
        public override void Move(int i)
        {
            // Do not raise while holding this instance's lock
            lock (this)
            {
                // Allowed range is -BackwardCount to +ForwardCount. elementCount stays the same,
                // so a move only turns entries from backward into forward or back again.
                if (i < 0)
                {
                    if (-i > this.BackwardCount)
                    {
                        throw new Exception("Move index must not be smaller than BackwardCount");
                    }
                }
                else // i>=0
                {
                    if (i > this.ForwardCount)
                    {
                        throw new Exception("Move index must not be greater than ForwardCount");
                    }
                }
                currentIndex = Add(currentIndex, i);
            }
            // Raised even for Move(0).
            this.RaiseEvent(null);
        }
    }

    /// <summary>
    /// Adds ClearRedo to IForwardBackward; UndoRedoHelper casts each stack it gets from
    /// GetUndoStack to this interface.
    /// </summary>
    public interface IForwardBackwardExt<T> : IForwardBackward<T>
    {
        void ClearRedo();
    }
}
