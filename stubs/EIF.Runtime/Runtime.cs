// Stand-in for the runtime of the EIF host program (torneTec.EIF), which no registry serves:
// its registry of plug-in objects and its program state. Its own assembly, so that code that
// names System.Object as Object inside torneTec.EIF namespaces can do without it.
namespace torneTec.EIF
{
  using System;
  using System.Collections.Generic;

  using torneTec.Common.Foundation.BasicDataStructureInterfaces;
  using torneTec.Common.Foundation.BasicDataStructures.Misc;
  using TorneTec.Hbc.Data;

  /// <summary>
  /// An object of the host: the plug-in classes registered by name, one object a name.
  /// </summary>
  public class Object
  {
    private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
    private static readonly Dictionary<string, Object> Objects = new Dictionary<string, Object>();

    private object implementation;

    /// <summary>
    /// Registers a plug-in class under a name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="type">The class, with an (object baseObject) constructor.</param>
    public static void Register(string name, Type type)
    {
      Types[name] = type;
    }

    /// <summary>
    /// Gets the object of a name, created on the first call.
    /// </summary>
    /// <typeparam name="T">The object type.</typeparam>
    /// <param name="name">The name.</param>
    /// <returns>The object.</returns>
    public static T CreateObject<T>(string name) where T : Object
    {
      Object obj;
      if (!Objects.TryGetValue(name, out obj))
      {
        obj = new Object();
        obj.implementation = Activator.CreateInstance(Types[name], obj);
        Objects[name] = obj;
      }

      return (T)obj;
    }

    /// <summary>
    /// Gets the implementation of an object as an interface.
    /// </summary>
    /// <typeparam name="I">The interface.</typeparam>
    /// <param name="obj">The object.</param>
    /// <returns>The implementation.</returns>
    public static I GetInterface<I>(object obj)
    {
      return (I)((Object)obj).implementation;
    }
  }

  /// <summary>
  /// The state of the host program.
  /// </summary>
  public class ProgramState : IProgramState
  {
    private readonly Property<Access, bool> currentAccessInstance = new Property<Access, bool>();

    public Access CurrentAccessInstance
    {
      get { return this.currentAccessInstance.Value; }
      set { this.currentAccessInstance.Value = value; }
    }

    public IProperty<Access, bool> CurrentAccessInstanceProperty
    {
      get { return this.currentAccessInstance; }
    }

    public IForwardBackward<IUndoRedo> GetUndoStack(Access access)
    {
      return access.TransactionAspect.UndoStack;
    }
  }
}
