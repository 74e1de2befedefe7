// Stand-in for the types of the EIF host framework (torneTec.EIF), which no registry serves:
// only the members that the data manager plug-in calls. Its runtime is in stubs/EIF.Runtime.
namespace torneTec.EIF
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;
  using TorneTec.Hbc.Data;

  /// <summary>
  /// The kind of a session.
  /// </summary>
  [Flags]
  public enum SessionFlags
  {
    None = 0,
    Default = None,
    Read = 1,
    Write = 2,
    Writable = Write,
    ClearUndoStack = 4,
    DumpDataModel = 8,
    Restore = 16,
  }

  /// <summary>
  /// Entries keyed by type, or by name and type, and the disposers that run when it is disposed.
  /// </summary>
  public class Container : IDisposable
  {
    private readonly List<Action<Container>> disposers = new List<Action<Container>>();
    private Dictionary<(string, Type), object> entries = new Dictionary<(string, Type), object>();

    public Container(string name, string description)
    {
      this.Name = name;
      this.Description = description;
    }

    public string Name { get; private set; }

    public string Description { get; private set; }

    public void Add(object item)
    {
      this.Add(item.GetType(), item);
    }

    public void Add(Type type, object item)
    {
      this.Add(null, type, item);
    }

    public void Add(string name, Type type, object item)
    {
      this.entries[(name, type)] = item;
    }

    /// <summary>
    /// Gets the entry under the type T.
    /// </summary>
    /// <typeparam name="T">The type.</typeparam>
    /// <returns>The entry, default(T) if none.</returns>
    public T Get<T>()
    {
      object item;
      return this.entries.TryGetValue((null, typeof(T)), out item) ? (T)item : default(T);
    }

    /// <summary>
    /// Removes the entries that hold the item.
    /// </summary>
    /// <param name="item">The item.</param>
    public void Remove(object item)
    {
      this.KeysOf(item).ForEach(key => this.entries.Remove(key));
    }

    /// <summary>
    /// Puts a new item into the entries that hold the old one.
    /// </summary>
    /// <param name="oldItem">The old item.</param>
    /// <param name="newItem">The new item.</param>
    public void Replace(object oldItem, object newItem)
    {
      this.KeysOf(oldItem).ForEach(key => this.entries[key] = newItem);
    }

    /// <summary>
    /// Copies the entries, not the disposers.
    /// </summary>
    /// <returns>The copy.</returns>
    public Container Clone()
    {
      Container clone = new Container(this.Name, this.Description);
      clone.entries = new Dictionary<(string, Type), object>(this.entries);
      return clone;
    }

    public void RegisterObjectDisposer(Action<Container> disposer)
    {
      this.disposers.Add(disposer);
    }

    public void Dispose()
    {
      this.disposers.ForEach(disposer => disposer(this));
    }

    private List<(string, Type)> KeysOf(object item)
    {
      return this.entries.Where(entry => Equals(entry.Value, item)).Select(entry => entry.Key).ToList();
    }
  }

  /// <summary>
  /// A file given as "file://path", the path relative to the current directory, '\' read as a directory separator.
  /// </summary>
  public class Location
  {
    private readonly string path;

    public Location(string url)
    {
      this.path = url.Substring("file://".Length).Replace('\\', Path.DirectorySeparatorChar);
    }

    public StreamReader OpenStream(FileMode mode)
    {
      return new StreamReader(new FileStream(this.path, mode));
    }
  }

  /// <summary>
  /// The undo and redo operations of the host.
  /// </summary>
  public interface IFUndoRedo
  {
    object GetObject();

    void SetParentObject(object programState);

    int GetCurrentPosition(bool disableControls);

    void InitUndoRedoControls(object undoControl, object redoControl);

    void PerformUndoClearRedo(int oldPosition);

    void ClearRedo(int oldPosition);

    void ClearUndo();

    void ClearRedo(object handle, object flags);

    string GetLastTransactionName();
  }

  /// <summary>
  /// The state of the host program: its current data access.
  /// </summary>
  public interface IProgramState
  {
    Access CurrentAccessInstance { get; }

    IProperty<Access, bool> CurrentAccessInstanceProperty { get; }

    IForwardBackward<IUndoRedo> GetUndoStack(Access access);
  }
}

namespace torneTec.EIF.Datamanager.Datamodel
{
  using System.Collections.Generic;

  /// <summary>
  /// A data manager of the host.
  /// </summary>
  public interface IFDataManager
  {
    Container GetHandle(string name, string description, Container flags);

    Container GetHandle(Container handle, Container flags);

    Container GetHandle(Container handle, string name, string description, Container flags);

    Container ActivateForThread(Container handle);

    Dictionary<string, int> GetEntityCount();
  }
}
