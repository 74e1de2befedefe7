// Stand-in for the library torneTec.Common.Foundation, which no registry serves:
// only the members that the data manager plug-in calls.
namespace torneTec.Common.Foundation.BasicDataStructureInterfaces
{
  using System;

  /// <summary>
  /// A function with two arguments and no result.
  /// </summary>
  public delegate void VoidFunctor<T1, T2>(T1 arg1, T2 arg2);

  /// <summary>
  /// An object of a data store.
  /// </summary>
  public interface IObjectBase
  {
  }

  /// <summary>
  /// Arguments of the Changed event of a forward-backward container.
  /// </summary>
  public class ForwardBackwardChangedEventArgs<T> : EventArgs
  {
  }

  /// <summary>
  /// A history with a current position: backward items lie before it, forward items after it.
  /// </summary>
  public interface IForwardBackward<T>
  {
    event VoidFunctor<object, ForwardBackwardChangedEventArgs<T>> Changed;

    int BackwardCount { get; }

    int ForwardCount { get; }

    T this[int i] { get; }

    void Add(T v);

    void Move(int i);
  }

  /// <summary>
  /// Arguments of the Changed event of a property.
  /// </summary>
  public class PropertyChangedEventArgs<T, TArg> : EventArgs
  {
  }

  /// <summary>
  /// A value that tells when it changes.
  /// </summary>
  public interface IProperty<T, TArg>
  {
    event VoidFunctor<object, PropertyChangedEventArgs<T, TArg>> Changed;
  }
}

namespace torneTec.Common.Foundation.BasicDataStructures.Containers
{
  using torneTec.Common.Foundation.BasicDataStructureInterfaces;

  /// <summary>
  /// Base of the forward-backward containers: raises their Changed event.
  /// </summary>
  public abstract class ForwardBackwardBase<T> : IForwardBackward<T>
  {
    public event VoidFunctor<object, ForwardBackwardChangedEventArgs<T>> Changed;

    public abstract int BackwardCount { get; }

    public abstract int ForwardCount { get; }

    public abstract T this[int i] { get; }

    public abstract void Add(T v);

    public abstract void Move(int i);

    /// <summary>
    /// Raises the Changed event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    protected void RaiseEvent(ForwardBackwardChangedEventArgs<T> args)
    {
      this.Changed?.Invoke(this, args);
    }
  }
}

namespace torneTec.Common.Foundation.BasicDataStructures.Misc
{
  using System;
  using System.Diagnostics;
  using torneTec.Common.Foundation.BasicDataStructureInterfaces;

  /// <summary>
  /// A stopwatch with a name.
  /// </summary>
  public class StopwatchExtended : Stopwatch
  {
    private readonly string name;

    public StopwatchExtended(string name)
    {
      this.name = name;
    }

    /// <summary>
    /// Writes the name and the elapsed time of a stopwatch to the console.
    /// </summary>
    /// <param name="stopwatch">The stopwatch.</param>
    public static void WriteInformationDefault(StopwatchExtended stopwatch)
    {
      Console.WriteLine("{0}: {1} ms", stopwatch.name, stopwatch.ElapsedMilliseconds);
    }
  }

  /// <summary>
  /// A property whose value setter raises Changed.
  /// </summary>
  public class Property<T, TArg> : IProperty<T, TArg>
  {
    private T value;

    public event VoidFunctor<object, PropertyChangedEventArgs<T, TArg>> Changed;

    public T Value
    {
      get
      {
        return this.value;
      }

      set
      {
        this.value = value;
        this.Changed?.Invoke(this, new PropertyChangedEventArgs<T, TArg>());
      }
    }
  }
}
