namespace torneTec.EIF.Datamanager.Palladion
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Xml;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;
  using torneTec.EIF.Datamanager.Datamodel;
  using torneTec.EIF;

  using TorneTec.Hbc.Data;
  using TorneTec.Hbc.Data.Helpers;
  using TorneTec.Hbc.Data.Kernel;
  using TorneTec.Hbc.Data.Management;
  using TorneTec.Hbc.Data.Management.Configuration;
  using Access = TorneTec.Hbc.Data.Access;

  using StdEIF = torneTec.EIF;

  /// <summary>
  /// Class for the data manager
  /// </summary>
  public class Datamanager : IFDataManager, IDatamodel
  {
    /// <summary>
    /// Both accessors are static, so every Datamanager instance shares them, and a reload through
    /// any instance replaces them for all. GetHandle returns null until LoadKernel and LoadClient
    /// have both run.
    /// </summary>
    private static Access dataKernel = null;
    private static Access dataManagement = null;
    private IConfigurationLoader configLoader;

    private object baseObject;

    private List<Location> kernelFiles = new List<Location>();
    private List<Location> clientFiles = new List<Location>();
    private List<Location> implFiles = new List<Location>();

    /// <summary>
    /// Initializes a new instance of the <see cref="Datamanager"></see> class.
    /// </summary>
    /// <param name="baseObject">The base object.</param>
    public Datamanager(object baseObject)
    {
      this.baseObject = baseObject;
    }

    /// <summary>
    /// Disposes the session.
    /// </summary>
    /// <param name="container">The container.</param>
    private static void DisposeSession(Container container)
    {
      var dataManagement = container.Get<Access>();
      var accessTransaction = container.Get<IAccessTransaction>();
      var flags = container.Get<SessionFlags>();

      // Write is tested before Read, in the same order GetHandle uses, so a session flagged with
      // both ends the write transaction it started.
      if ((flags & SessionFlags.Write) == SessionFlags.Write)
      {
        dataManagement.TransactionAspect.EndWriteTransaction(accessTransaction);
        if ((flags & SessionFlags.ClearUndoStack) == SessionFlags.ClearUndoStack)
        {
          var undoObject = StdEIF.Object.CreateObject<StdEIF.Object>("torneTec.EIF.UndoRedoHelper");
          IFUndoRedo undoInterface = StdEIF.Object.GetInterface<IFUndoRedo>(undoObject);
          undoInterface.ClearUndo();
        }
      }
      else if ((flags & SessionFlags.Read) == SessionFlags.Read)
      {
        dataManagement.TransactionAspect.EndReadTransaction(accessTransaction);
      }

      // Removing the ended transaction keeps the container from handing it out again.
      container.Remove(accessTransaction);
    }

    /// <summary>
    /// Gets a handle.
    /// </summary>
    /// <param name="name">The name of the handle</param>
    /// <param name="description">The description for the handle</param>
    /// <param name="flags">Flags specifying the type of session</param>
    /// <returns>Returns a container with the DataModel.</returns>
    public Container GetHandle(string name, string description, Container flags)
    {
      return GetHandle(null, name, description, flags);
    }

    /// <summary>
    /// Gets a handle.
    /// </summary>
    /// <param name="handle">An existing handle</param>
    /// <param name="flags">Flags specifying the type of session</param>
    /// <returns>Returns a container with the DataModel.</returns>
    public Container GetHandle(Container handle, Container flags)
    {
      return this.GetHandle(handle, "DataHandle.Palladion", "Data handle created for palladion based data accessing", flags);
    }

    /// <summary>
    /// Gets a handle.
    /// </summary>
    /// <param name="handle">A existing handle</param>
    /// <param name="name">The name of the handle.</param>
    /// <param name="description">The description for the handle</param>
    /// <param name="flags">Flags specifying the type of session</param>
    /// <returns>Returns a container with the DataModel.</returns>
    public Container GetHandle(Container handle, string name, string description, Container flags)
    {
      // A passed handle is cloned, so the caller's container is left unchanged.
      Container cont = handle == null ? new Container(name, description) : handle.Clone();

      if (dataKernel == null || dataManagement == null)
      {
        return null;
      }

      SessionFlags sessionFlags = flags.Get<SessionFlags>();
      // The dump runs before this session's own transaction is started, because DumpDataModel
      // opens and ends its own write transaction.
      if ((sessionFlags & SessionFlags.DumpDataModel) == SessionFlags.DumpDataModel)
      {
        this.DumpDataModel();
      }

      cont.Add(typeof(Access), dataManagement);

      cont.Add(typeof(IFDataManager), this);
      cont.Add("DataManagement", typeof(Access), dataManagement);
      cont.Add("DataKernel", typeof(Access), dataKernel);

      // With Default flags no transaction is started, no disposer is registered and the flags are
      // not stored. Any other value registers DisposeSession, which reads the stored flags to
      // decide which transaction to end.
      if (sessionFlags != SessionFlags.Default)
      {
        IAccessTransaction accessTransaction = null;

        if ((sessionFlags & SessionFlags.Write) == SessionFlags.Write)
        {
          if ((sessionFlags & SessionFlags.ClearUndoStack) == SessionFlags.ClearUndoStack)
          {
            // The second argument is passed only for ClearUndoStack sessions, and DisposeSession
            // clears the undo stack for that same flag.
            accessTransaction = dataManagement.TransactionAspect.StartWriteTransaction(true, true);
          }
          else
          {
            accessTransaction = dataManagement.TransactionAspect.StartWriteTransaction(true);
          }
        }
        else if ((sessionFlags & SessionFlags.Read) == SessionFlags.Read)
        {
          accessTransaction = dataManagement.TransactionAspect.StartReadTransaction();
        }

        cont.Add(typeof(IAccessTransaction), accessTransaction);
        cont.RegisterObjectDisposer(DisposeSession);
        cont.Add(sessionFlags);
      }

      return cont;
    }

    /// <summary>
    /// Activates the datamodel for a different thread as the one it was created in.
    /// </summary>
    /// <param name="handle">Handle for the session to activate</param>
    /// <returns>A new container</returns>
    public Container ActivateForThread(Container handle)
    {
      Access dataManagement = handle.Get<Access>();
      IAccessTransaction accessTransaction = handle.Get<IAccessTransaction>();

      if (dataKernel == null || dataManagement == null)
      {
        return null;
      }

      dataKernel.TransactionAspect.ActivateTransactionForThread(accessTransaction);

      return handle.Clone();
    }

    /// <summary>
    /// Gets the number of entities in the datamanagement.
    /// </summary>
    /// <returns>A dictionary which maps the entity type names to the number of entities of that entity type.</returns>
    public Dictionary<string, int> GetEntityCount()
    {
      Dictionary<string, int> result = new Dictionary<string, int>();

      IDataAccessor<string> entityTypeName = dataKernel.DataAspect.GetDataAccessor<string>("Name");
      IDataAccessor<bool> isMetaEntity = dataKernel.DataAspect.GetDataAccessor<bool>("IsMetaEntity");
      IEnumerable<IObjectBase> entityTypes = dataKernel.DataAspect.GetRelationAccessor("EntityTypeEntities").TopNodes;
      foreach (IObjectBase entityType in entityTypes)
      {
        // Meta entity types are left out of the counts.
        if (isMetaEntity.GetValue(entityType))
        {
          continue;
        }

        string entTypeName = entityTypeName.GetValue(entityType);
        // Relation names follow the pattern type name plus "Entities", e.g. type "Pump" gives
        // "PumpEntities". Dictionary.Add throws if two entity types share a name.
        IRelationAccessor entitiesRelation = dataKernel.DataAspect.GetRelationAccessor(entTypeName + "Entities");
        result.Add(entTypeName, entitiesRelation.TopNodes.Count());
      }

      return result;
    }

    /// <summary>
    /// Loads kernel files (XML)
    /// </summary>
    /// <param name="locations">Filenames of the XML files.</param>
    public void LoadKernel(IEnumerable<Location> locations)
    {
      kernelFiles = locations.ToList();
      // All streams are opened before the current kernel is disposed, so a location that fails to
      // open leaves the loaded kernel in place. The locations sequence is enumerated twice, so it
      // must yield the same items each time.
      List<TextReader> readers = new List<TextReader>(locations.Select(location => location.OpenStream(FileMode.Open)));

      // The existing dataManagement was created from this kernel, so LoadClient and
      // LoadImplementation should run again after a kernel reload.
      if (dataKernel != null)
      {
        dataKernel.Dispose();
        dataKernel = null;
      }

      if (dataKernel == null)
      {
        dataKernel = DataKernel.Create(readers);
      }
      else
      {
        DataKernel.LoadConfiguration(dataKernel, readers);
      }

      readers.ForEach(textReader => textReader.Dispose());
    }

    /// <summary>
    /// Loads client files (XML)
    /// </summary>
    /// <param name="locations">Filenames of the XML files.</param>
    public void LoadClient(IEnumerable<Location> locations)
    {
      clientFiles = locations.ToList();
      List<TextReader> readers = new List<TextReader>(locations.Select(location => location.OpenStream(FileMode.Open)));

      if (dataManagement != null)
      {
        dataManagement.Dispose();
        dataManagement = null;
      }

      if (dataManagement == null)
      {
        IDataAccessor<string> entityTypeName = dataKernel.DataAspect.GetDataAccessor<string>("EntityTypeName");
        dataManagement = DataManagement.Create(dataKernel, entityTypeName.GetValue);
        // The grouped access replaces the created one, and that grouped access is what handles and
        // the loader receive.
        dataManagement = dataManagement.GetAccessWithGroups(1);
        // Each client reload gets a new undo stack, so undo history from the previous
        // dataManagement is not carried over.
        dataManagement.TransactionAspect.UndoStack = new ForwardBackwardExt<IUndoRedo>(100);
        // LoadImplementation uses this loader, so it must be called only after LoadClient has
        // bound the loader to the current dataManagement.
        configLoader = XmlConfigurationLoader.Create(dataManagement, entityTypeName.GetValue);
      }

      foreach (TextReader textReader in readers)
      {
        configLoader.LoadInterface(textReader);
      }

      readers.ForEach(textReader => textReader.Dispose());
    }

    /// <summary>
    /// Loads implementation files (XML)
    /// </summary>
    /// <param name="locations">Filenames of the XML files.</param>
    public void LoadImplementation(IEnumerable<Location> locations)
    {
      implFiles = locations.ToList();
      List<TextReader> readers = new List<TextReader>(locations.Select(location => location.OpenStream(FileMode.Open)));

      foreach (TextReader textReader in readers)
      {
        configLoader.LoadImplementation(textReader);
      }

      // Registration runs once, after every implementation file has been read.
      configLoader.RegisterAll();
      readers.ForEach(textReader => textReader.Dispose());
    }

    /// <summary>
    /// Recreates the data model instance.
    /// </summary>
    /// <param name="dataKernelNew">A new Data Kernel</param>
    /// <param name="dataManagementNew">A new Data Management</param>
    public void GetNewDataModelInstance(out Access dataKernelNew, out Access dataManagementNew)
    {
      dataKernelNew = null;
      dataManagementNew = null;

      // This builds kernel, management and loader in the same order as the Load methods, from the
      // remembered locations. The static instances are not touched. If nothing has been loaded
      // yet, the lists are empty.
      List<TextReader> readers = new List<TextReader> (kernelFiles.Select (location => location.OpenStream (FileMode.Open)));
      dataKernelNew = DataKernel.Create (readers);
      readers.ForEach(textReader => textReader.Dispose());

      List<TextReader> clientReaders = new List<TextReader> (clientFiles.Select (location => location.OpenStream (FileMode.Open)));
      IDataAccessor<string> entityTypeName = dataKernelNew.DataAspect.GetDataAccessor<string>("EntityTypeName");
      dataManagementNew = DataManagement.Create(dataKernelNew, entityTypeName.GetValue);
      dataManagementNew = dataManagementNew.GetAccessWithGroups(1);
      IConfigurationLoader newLoader = XmlConfigurationLoader.Create(dataManagementNew, entityTypeName.GetValue);

      foreach (TextReader textReader in clientReaders)
      {
        newLoader.LoadInterface(textReader);
      }

      clientReaders.ForEach(textReader => textReader.Dispose());

      List<TextReader> implReaders = new List<TextReader>(implFiles.Select(location => location.OpenStream(FileMode.Open)));

      foreach (TextReader textReader in implReaders)
      {
        newLoader.LoadImplementation(textReader);
      }

      newLoader.RegisterAll();
      implReaders.ForEach(textReader => textReader.Dispose());
    }


    /// <summary>
    /// Dumps the needed entities of the datamanagement to an temporary xml file.
    /// </summary>
    private void DumpDataModel()
    {
      var isDeleted = dataManagement.DataAspect.GetDataAccessor<bool>("IsDeleted");

      // Loop all configured entities and set the isDeleted flag in dma to true.
      var entitiesList = new List<IRelationAccessor>();

      // The relative path is resolved against the process working directory.
      Location location = new Location("file://.\\Config\\torneTec.EIF.GUI.ACM.DataDump.xml");
      using (StreamReader stream = location.OpenStream(FileMode.Open))
      {
        var xmlDoc = new XmlDocument();
        // With no resolver, external DTDs and entities referenced by the dump file are not
        // fetched.
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(stream);

        foreach (XmlNode node in xmlDoc.SelectNodes("//torneTec/EIF/BaseEntity"))
        {
          entitiesList.Add(dataKernel.DataAspect.GetRelationAccessor(node.InnerText + "Entities"));
        }
      }

      var dmaTransaction = dataManagement.TransactionAspect.StartWriteTransaction(true, true);
      foreach (IRelationAccessor entities in entitiesList)
      {
        // The snapshot is taken so that setting IsDeleted cannot disturb the enumeration of
        // TopNodes.
        var children = entities.TopNodes.ToList();

        for (int i = 0; i < children.Count; i++)
        {
          isDeleted.SetValue(children[i], true);
        }
      }

      dataManagement.TransactionAspect.EndWriteTransaction(dmaTransaction);
    }
  }
}
