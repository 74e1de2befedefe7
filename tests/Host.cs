[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.EIF.Datamanager.Palladion.Tests
{
  using System.Linq;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;
  using TorneTec.Hbc.Data;

  /// <summary>
  /// Plays the EIF host for the tests: registers the plug-in classes, loads the model of Data/ and hands the helper its program state.
  /// </summary>
  internal static class Host
  {
    /// <summary>
    /// A static constructor runs before any member is first used, so both names are registered
    /// before CreateObject looks them up below.
    /// </summary>
    static Host()
    {
      Object.Register("torneTec.EIF.Datamanager.Palladion", typeof(Datamanager));
      Object.Register("torneTec.EIF.UndoRedoHelper", typeof(UndoRedoHelper));
    }

    public static Datamanager Datamanager
    {
      // Each read calls CreateObject again; nothing is cached here.
      get { return Object.GetInterface<Datamanager>(Object.CreateObject<Object>("torneTec.EIF.Datamanager.Palladion")); }
    }

    public static IFUndoRedo Helper
    {
      get { return Object.GetInterface<IFUndoRedo>(Object.CreateObject<Object>("torneTec.EIF.UndoRedoHelper")); }
    }

    public static Datamanager Load()
    {
      Datamanager datamanager = Datamanager;
      datamanager.LoadKernel(new[] { new Location("file://Data\\Kernel.xml") });
      datamanager.LoadClient(new[] { new Location("file://Data\\Interface.xml") });
      datamanager.LoadImplementation(new[] { new Location("file://Data\\Implementation.xml") });
      return datamanager;
    }

    /// <summary>
    /// Loads the model and makes its data management the current access of a new program state, the helper's parent.
    /// </summary>
    /// <returns>The program state.</returns>
    public static ProgramState Start()
    {
      ProgramState programState = new ProgramState();
      Load();
      Helper.SetParentObject(programState);
      // The helper follows this property: the tests turn its buttons off by setting it to null.
      programState.CurrentAccessInstance = Open(SessionFlags.Default).Get<Access>();
      return programState;
    }

    public static Container Flags(SessionFlags sessionFlags)
    {
      Container flags = new Container("Flags", "Session flags");
      flags.Add(sessionFlags);
      return flags;
    }

    public static Container Open(SessionFlags sessionFlags)
    {
      return Datamanager.GetHandle("Test", "Test session", Flags(sessionFlags));
    }

    public static IObjectBase FirstPump(Access access)
    {
      // First throws InvalidOperationException when the model holds no pumps.
      return access.DataAspect.GetRelationAccessor("PumpEntities").TopNodes.First();
    }

    public static string NameOfFirstPump(Access access)
    {
      return access.DataAspect.GetDataAccessor<string>("Name").GetValue(FirstPump(access));
    }

    /// <summary>
    /// Renames the first pump in a write session of its own.
    /// </summary>
    /// <param name="name">The new name.</param>
    public static void RenameFirstPump(string name)
    {
      // Disposing the handle closes the write session; the tests count one history step for each
      // such session.
      using (Container handle = Datamanager.GetHandle("Rename", "Rename session", Flags(SessionFlags.Write)))
      {
        Rename(handle, name);
      }
    }

    /// <summary>
    /// The caller owns the handle, and the rename becomes a history step only once the handle is
    /// disposed.
    /// </summary>
    public static void Rename(Container handle, string name)
    {
      Access access = handle.Get<Access>();
      access.DataAspect.GetDataAccessor<string>("Name").SetValue(FirstPump(access), name);
    }
  }
}
