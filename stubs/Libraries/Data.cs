// Stand-in for the Palladion data library TorneTec.Hbc.Data, which no registry serves:
// a small in-memory store with only the members that the data manager plug-in calls.
namespace TorneTec.Hbc.Data
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Threading;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;
  using TorneTec.Hbc.Data.Helpers;

  /// <summary>
  /// A read or write transaction.
  /// </summary>
  public interface IAccessTransaction
  {
  }

  /// <summary>
  /// A step of the undo history.
  /// </summary>
  public interface IUndoRedo
  {
  }

  /// <summary>
  /// An access to a store: its data and its transactions.
  /// </summary>
  public class Access : IDisposable
  {
    internal Access(DataAspect dataAspect)
    {
      this.DataAspect = dataAspect;
      this.TransactionAspect = dataAspect.TransactionAspect;
    }

    public DataAspect DataAspect { get; private set; }

    public TransactionAspect TransactionAspect { get; private set; }

    /// <summary>
    /// Gets another access over the same data.
    /// </summary>
    /// <param name="groups">The number of groups.</param>
    /// <returns>The new access.</returns>
    public Access GetAccessWithGroups(int groups)
    {
      return new Access(this.DataAspect);
    }

    /// <summary>
    /// Releases the aspects that this access holds.
    /// </summary>
    public void Dispose()
    {
      this.DataAspect = null;
      this.TransactionAspect = null;
    }
  }

  /// <summary>
  /// The values and relations of the objects of a store.
  /// </summary>
  public class DataAspect
  {
    internal readonly List<Entity> Objects;
    internal readonly TransactionAspect TransactionAspect;

    // Attribute names with their defaults; null: every name is known, with no default.
    private readonly Dictionary<string, object> attributes;

    internal DataAspect(List<Entity> objects, TransactionAspect transactionAspect, Dictionary<string, object> attributes)
    {
      this.Objects = objects;
      this.TransactionAspect = transactionAspect;
      this.attributes = attributes;
    }

    /// <summary>
    /// Gets an accessor to an attribute.
    /// </summary>
    /// <typeparam name="T">The type of the values.</typeparam>
    /// <param name="name">The attribute name.</param>
    /// <returns>The accessor.</returns>
    public IDataAccessor<T> GetDataAccessor<T>(string name)
    {
      object defaultValue = null;
      if (this.attributes != null && !this.attributes.TryGetValue(name, out defaultValue))
      {
        throw new ArgumentException("Unknown attribute: " + name);
      }

      return new DataAccessor<T>(name, defaultValue, this.TransactionAspect);
    }

    /// <summary>
    /// Gets a relation: the objects of the entity type that the name begins with, less the deleted ones.
    /// </summary>
    /// <param name="name">The relation name, such as PumpEntities.</param>
    /// <returns>The relation accessor.</returns>
    public IRelationAccessor GetRelationAccessor(string name)
    {
      return new RelationAccessor
      {
        TopNodes = this.Objects.Where(o => o.Get("EntityTypeName") + "Entities" == name && !Entity.Convert<bool>(o.Get("IsDeleted")))
      };
    }

    internal void Register(string name, object defaultValue)
    {
      this.attributes[name] = defaultValue;
    }

    private class RelationAccessor : IRelationAccessor
    {
      public IEnumerable<IObjectBase> TopNodes { get; set; }
    }

    private class DataAccessor<T> : IDataAccessor<T>
    {
      private readonly string name;
      private readonly object defaultValue;
      private readonly TransactionAspect transactionAspect;

      public DataAccessor(string name, object defaultValue, TransactionAspect transactionAspect)
      {
        this.name = name;
        this.defaultValue = defaultValue;
        this.transactionAspect = transactionAspect;
      }

      public T GetValue(IObjectBase obj)
      {
        return Entity.Convert<T>(((Entity)obj).Get(this.name) ?? this.defaultValue);
      }

      public void SetValue(IObjectBase obj, T value)
      {
        this.transactionAspect.Change((Entity)obj, this.name, value);
      }
    }
  }

  /// <summary>
  /// The transactions of a store, each active on the threads it was started or activated in, and its undo history.
  /// </summary>
  public class TransactionAspect
  {
    private readonly ThreadLocal<Transaction> active = new ThreadLocal<Transaction>();

    internal Func<IObjectBase, string> EntityTypeName { get; set; }

    /// <summary>
    /// Gets or sets the undo history that undoable write transactions are added to; null: none.
    /// </summary>
    public IForwardBackward<IUndoRedo> UndoStack { get; set; }

    /// <summary>
    /// Starts a write transaction on the calling thread.
    /// </summary>
    /// <param name="undoable">Whether ending it adds an undo step.</param>
    /// <param name="option">Taken as given; it changes nothing here.</param>
    /// <returns>The transaction.</returns>
    public IAccessTransaction StartWriteTransaction(bool undoable, bool option = false)
    {
      return this.Start(new Transaction(this, true, undoable));
    }

    /// <summary>
    /// Starts a read transaction on the calling thread.
    /// </summary>
    /// <returns>The transaction.</returns>
    public IAccessTransaction StartReadTransaction()
    {
      return this.Start(new Transaction(this, false, false));
    }

    /// <summary>
    /// Makes a transaction the one active on the calling thread.
    /// </summary>
    /// <param name="transaction">The transaction.</param>
    public void ActivateTransactionForThread(IAccessTransaction transaction)
    {
      this.active.Value = (Transaction)transaction;
    }

    /// <summary>
    /// Ends a read transaction.
    /// </summary>
    /// <param name="transaction">The transaction.</param>
    public void EndReadTransaction(IAccessTransaction transaction)
    {
      this.EndWriteTransaction(transaction);
    }

    /// <summary>
    /// Ends a write transaction; if it is undoable and changed something, it becomes a step of the undo history.
    /// </summary>
    /// <param name="transaction">The transaction.</param>
    public void EndWriteTransaction(IAccessTransaction transaction)
    {
      Transaction ended = (Transaction)transaction;
      ended.Ended = true;
      if (this.active.Value == ended)
      {
        this.active.Value = null;
      }

      if (ended.Undoable && ended.Changes.Count > 0 && this.UndoStack != null)
      {
        this.UndoStack.Add(ended);
      }
    }

    public bool CanUndo(IUndoRedo step)
    {
      return this.UndoStack != null && this.UndoStack.BackwardCount > 0 && this.UndoStack[-1] == step;
    }

    public bool CanRedo(IUndoRedo step)
    {
      return this.UndoStack != null && this.UndoStack.ForwardCount > 0 && this.UndoStack[+1] == step;
    }

    /// <summary>
    /// Puts back the old values of the step before the current position of the undo history.
    /// </summary>
    /// <param name="step">The step.</param>
    /// <param name="timeout">The time it may take.</param>
    /// <returns>Whether it was undone.</returns>
    public bool TryUndo(IUndoRedo step, TimeSpan timeout)
    {
      if (!this.CanUndo(step))
      {
        return false;
      }

      ((Transaction)step).Apply(true);
      this.UndoStack.Move(-1);
      return true;
    }

    /// <summary>
    /// Applies again the new values of the step after the current position of the undo history.
    /// </summary>
    /// <param name="step">The step.</param>
    /// <param name="timeout">The time it may take.</param>
    /// <returns>Whether it was redone.</returns>
    public bool TryRedo(IUndoRedo step, TimeSpan timeout)
    {
      if (!this.CanRedo(step))
      {
        return false;
      }

      ((Transaction)step).Apply(false);
      this.UndoStack.Move(+1);
      return true;
    }

    public string GetShortDescription(IUndoRedo step)
    {
      return step.ToString();
    }

    internal void Change(Entity obj, string name, object value)
    {
      Transaction transaction = this.active.Value;
      if (transaction == null || !transaction.Write || transaction.Ended)
      {
        throw new InvalidOperationException("No write transaction is active on this thread.");
      }

      transaction.Changes.Add((obj, name, obj.Get(name), value));
      obj.Put(name, value);
    }

    private Transaction Start(Transaction transaction)
    {
      this.active.Value = transaction;
      return transaction;
    }
  }

  /// <summary>
  /// An object of the store: its values by attribute name.
  /// </summary>
  internal class Entity : Dictionary<string, object>, IObjectBase
  {
    public static T Convert<T>(object value)
    {
      return value == null ? default(T) : (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public object Get(string name)
    {
      object value;
      this.TryGetValue(name, out value);
      return value;
    }

    public void Put(string name, object value)
    {
      if (value == null)
      {
        this.Remove(name);
      }
      else
      {
        this[name] = value;
      }
    }
  }

  /// <summary>
  /// A transaction; once ended with changes, also the undo step that holds them.
  /// </summary>
  internal class Transaction : IAccessTransaction, IUndoRedo
  {
    public readonly List<(Entity Obj, string Name, object Old, object New)> Changes = new List<(Entity, string, object, object)>();
    public readonly bool Write;
    public readonly bool Undoable;
    public bool Ended;
    private readonly TransactionAspect aspect;

    public Transaction(TransactionAspect aspect, bool write, bool undoable)
    {
      this.aspect = aspect;
      this.Write = write;
      this.Undoable = undoable;
    }

    public void Apply(bool undo)
    {
      if (undo)
      {
        for (int i = this.Changes.Count - 1; i >= 0; i--)
        {
          this.Changes[i].Obj.Put(this.Changes[i].Name, this.Changes[i].Old);
        }
      }
      else
      {
        this.Changes.ForEach(change => change.Obj.Put(change.Name, change.New));
      }
    }

    /// <summary>
    /// Tells what changed, such as "IsDeleted of 2 Pump".
    /// </summary>
    /// <returns>The text.</returns>
    public override string ToString()
    {
      return string.Join(", ", this.Changes
        .GroupBy(change => new { change.Name, Type = this.aspect.EntityTypeName(change.Obj) })
        .Select(group => $"{group.Key.Name} of {group.Select(change => change.Obj).Distinct().Count()} {group.Key.Type}"));
    }
  }
}

namespace TorneTec.Hbc.Data.Helpers
{
  using System.Collections.Generic;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;

  /// <summary>
  /// Reads and writes one attribute of the objects.
  /// </summary>
  public interface IDataAccessor<T>
  {
    T GetValue(IObjectBase obj);

    void SetValue(IObjectBase obj, T value);
  }

  /// <summary>
  /// The objects of a relation.
  /// </summary>
  public interface IRelationAccessor
  {
    IEnumerable<IObjectBase> TopNodes { get; }
  }
}

namespace TorneTec.Hbc.Data.Kernel
{
  using System.Collections.Generic;
  using System.IO;
  using System.Xml.Linq;

  /// <summary>
  /// Creates the data kernel: a store loaded from kernel XML, each child element of the root an object
  /// whose element name is its entity type name and whose XML attributes are its values.
  /// </summary>
  public static class DataKernel
  {
    public static Access Create(IEnumerable<TextReader> readers)
    {
      Access kernel = new Access(new DataAspect(new List<Entity>(), new TransactionAspect(), null));
      LoadConfiguration(kernel, readers);
      return kernel;
    }

    public static void LoadConfiguration(Access kernel, IEnumerable<TextReader> readers)
    {
      foreach (TextReader reader in readers)
      {
        foreach (XElement element in XDocument.Load(reader).Root.Elements())
        {
          Entity entity = new Entity { { "EntityTypeName", element.Name.LocalName } };
          foreach (XAttribute attribute in element.Attributes())
          {
            entity[attribute.Name.LocalName] = attribute.Value;
          }

          kernel.DataAspect.Objects.Add(entity);
        }
      }
    }
  }
}

namespace TorneTec.Hbc.Data.Management
{
  using System;
  using System.Collections.Generic;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;

  /// <summary>
  /// Creates the data management: an access over the kernel's objects and transactions
  /// that knows only the attributes registered by its configuration.
  /// </summary>
  public static class DataManagement
  {
    public static Access Create(Access kernel, Func<IObjectBase, string> entityTypeName)
    {
      kernel.TransactionAspect.EntityTypeName = entityTypeName;
      return new Access(new DataAspect(kernel.DataAspect.Objects, kernel.TransactionAspect, new Dictionary<string, object>()));
    }
  }
}

namespace TorneTec.Hbc.Data.Management.Configuration
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Xml.Linq;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;

  /// <summary>
  /// Loads the attributes of a data management.
  /// </summary>
  public interface IConfigurationLoader
  {
    void LoadInterface(TextReader reader);

    void LoadImplementation(TextReader reader);

    void RegisterAll();
  }

  /// <summary>
  /// Reads the attributes from &lt;Interface&gt;&lt;Attribute Name="…" Type="…"/&gt;&lt;/Interface&gt;
  /// and their defaults from &lt;Implementation&gt;&lt;Attribute Name="…" Default="…"/&gt;&lt;/Implementation&gt;.
  /// </summary>
  public class XmlConfigurationLoader : IConfigurationLoader
  {
    private readonly Access management;
    private readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
    private readonly Dictionary<string, string> defaults = new Dictionary<string, string>();

    private XmlConfigurationLoader(Access management)
    {
      this.management = management;
    }

    public static IConfigurationLoader Create(Access management, Func<IObjectBase, string> entityTypeName)
    {
      return new XmlConfigurationLoader(management);
    }

    public void LoadInterface(TextReader reader)
    {
      foreach (XElement attribute in XDocument.Load(reader).Root.Elements("Attribute"))
      {
        this.types[(string)attribute.Attribute("Name")] = Type.GetType((string)attribute.Attribute("Type"), true);
      }
    }

    public void LoadImplementation(TextReader reader)
    {
      foreach (XElement attribute in XDocument.Load(reader).Root.Elements("Attribute"))
      {
        this.defaults[(string)attribute.Attribute("Name")] = (string)attribute.Attribute("Default");
      }
    }

    /// <summary>
    /// Makes the attributes of the interface files known to the management, with the defaults of the implementation files.
    /// </summary>
    public void RegisterAll()
    {
      foreach (KeyValuePair<string, Type> type in this.types)
      {
        string value;
        this.defaults.TryGetValue(type.Key, out value);
        this.management.DataAspect.Register(type.Key, value == null ? null : Convert.ChangeType(value, type.Value, CultureInfo.InvariantCulture));
      }
    }
  }
}
