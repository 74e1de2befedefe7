namespace torneTec.EIF.Datamanager.Palladion.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;

  using TorneTec.Hbc.Data;
  using Xunit;

  public class DatamanagerTests
  {
    /// <summary>
    /// Entity counts per type that a loaded model is expected to report. The last test compares
    /// against it to show that changes to a new instance leave the loaded model alone.
    /// </summary>
    private static readonly Dictionary<string, int> Counts = new Dictionary<string, int> { { "Pump", 2 }, { "Valve", 3 } };

    [Fact]
    public void LoadingAgainReplacesTheModelAndCountsLeaveOutMetaTypes()
    {
      Host.Load();
      Datamanager datamanager = Host.Load();

      Assert.Equal(Counts, datamanager.GetEntityCount());
    }

    [Fact]
    public void HandleIsNullBeforeAModelIsLoaded()
    {
      // A new domain starts with its own empty static fields, so models loaded by other tests in
      // this domain are not seen.
      AppDomain domain = AppDomain.CreateDomain("Fresh", null, AppDomain.CurrentDomain.SetupInformation);
      try
      {
        domain.DoCallBack(GetHandleInThisDomain);
        // The callback runs inside the other domain, so its result comes back through the domain's
        // data slot.
        Assert.True((bool)domain.GetData("HandleIsNull"));
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    [Fact]
    public void DefaultHandleHoldsTheModelWithoutTransactionAndKeepsTheEntriesOfTheHandleGiven()
    {
      Host.Load();
      Container given = new Container("Given", "Given handle");
      given.Add("entry of the given handle");

      Container handle = Host.Datamanager.GetHandle(given, Host.Flags(SessionFlags.Default));

      Assert.Equal("P1", Host.NameOfFirstPump(handle.Get<Access>()));
      Assert.Same(Host.Datamanager, handle.Get<Datamodel.IFDataManager>());
      Assert.Null(handle.Get<IAccessTransaction>());
      Assert.Equal("entry of the given handle", handle.Get<string>());
    }

    [Fact]
    public void ReadHandleHoldsAReadTransactionUntilDisposed()
    {
      Host.Load();
      Container handle = Host.Open(SessionFlags.Read);

      Assert.NotNull(handle.Get<IAccessTransaction>());
      // Renaming throws here because TransactionAspect.Change accepts only an active, unended
      // write transaction, and this one is a read.
      Assert.Throws<InvalidOperationException>(() => Host.Rename(handle, "P9"));
      handle.Dispose();
      Assert.Null(handle.Get<IAccessTransaction>());
    }

    [Fact]
    public void WriteHandleChangesValuesAndLeavesOneUndoStepWhenDisposed()
    {
      Host.Load();
      Container handle = Host.Open(SessionFlags.Write);
      Access access = handle.Get<Access>();

      Host.Rename(handle, "P9");
      Host.Rename(handle, "P10");
      handle.Dispose();

      Assert.Equal("P10", Host.NameOfFirstPump(access));
      // Both renames fall in one transaction, and EndWriteTransaction adds a transaction to the
      // history once, so there is one step. Its text groups changes by attribute and type: the
      // same pump twice gives "Name of 1 Pump".
      Assert.Equal(1, access.TransactionAspect.UndoStack.BackwardCount);
      Assert.Equal("Name of 1 Pump", access.TransactionAspect.UndoStack[-1].ToString());
    }

    [Fact]
    public void ClearUndoStackSessionEmptiesTheHistoryThroughTheHelper()
    {
      ProgramState programState = Host.Start();
      Host.RenameFirstPump("P9");

      using (Container handle = Host.Open(SessionFlags.Write | SessionFlags.ClearUndoStack))
      {
        Host.Rename(handle, "P10");
      }

      Assert.Equal(0, programState.GetUndoStack(programState.CurrentAccessInstance).BackwardCount);
      Assert.Equal(0, programState.GetUndoStack(programState.CurrentAccessInstance).ForwardCount);
      Assert.Equal("P10", Host.NameOfFirstPump(programState.CurrentAccessInstance));
    }

    [Fact]
    public void DumpDataModelDeletesTheConfiguredTypesInOneUndoableStep()
    {
      Datamanager datamanager = Host.Load();

      Access access = Host.Open(SessionFlags.DumpDataModel).Get<Access>();

      Assert.Equal(new Dictionary<string, int> { { "Pump", 0 }, { "Valve", 3 } }, datamanager.GetEntityCount());
      Assert.Equal(1, access.TransactionAspect.UndoStack.BackwardCount);
      // Both pumps got IsDeleted in one transaction, so ToString counts 2 distinct objects under
      // one group.
      Assert.Equal("IsDeleted of 2 Pump", access.TransactionAspect.UndoStack[-1].ToString());
    }

    [Fact]
    public async Task WriteHandleWorksOnAnotherThreadOnlyAfterActivateForThread()
    {
      Datamanager datamanager = Host.Load();
      Container handle = Host.Open(SessionFlags.Write);

      await Task.Factory.StartNew(
        () =>
        {
          // The active transaction is kept in a ThreadLocal, so this dedicated thread starts with
          // none and the write is refused.
          Assert.Throws<InvalidOperationException>(() => Host.Rename(handle, "P8"));
          Host.Rename(datamanager.ActivateForThread(handle), "P9");
        },
        TaskCreationOptions.LongRunning);
      handle.Dispose();

      Assert.Equal("P9", Host.NameOfFirstPump(handle.Get<Access>()));
      Assert.Equal(1, handle.Get<Access>().TransactionAspect.UndoStack.BackwardCount);
    }

    [Fact]
    public void NewDataModelInstanceIsBuiltFromTheSameFilesAndApart()
    {
      Datamanager datamanager = Host.Load();
      Access dataKernel;
      Access dataManagement;

      datamanager.GetNewDataModelInstance(out dataKernel, out dataManagement);
      // Change needs an active write transaction on this thread, so one is started before
      // SetValue.
      IAccessTransaction transaction = dataManagement.TransactionAspect.StartWriteTransaction(true);
      dataManagement.DataAspect.GetDataAccessor<bool>("IsDeleted").SetValue(Host.FirstPump(dataManagement), true);
      dataManagement.TransactionAspect.EndWriteTransaction(transaction);

      // The new kernel shares its object list with the new management, and the relation leaves out
      // deleted objects, so one pump of two remains.
      Assert.Single(dataKernel.DataAspect.GetRelationAccessor("PumpEntities").TopNodes);
      Assert.Equal(3, dataKernel.DataAspect.GetRelationAccessor("ValveEntities").TopNodes.Count());
      Assert.Equal(Counts, datamanager.GetEntityCount());
    }

    private static void GetHandleInThisDomain()
    {
      AppDomain.CurrentDomain.SetData("HandleIsNull", new Datamanager(null).GetHandle("Test", "Test session", Host.Flags(SessionFlags.Write)) == null);
    }
  }
}
