/*
 * Runs a Windows Forms window that hosts the data manager plug-in. It registers the data manager
 * and undo/redo helper types by name, creates both, and links the helper to a ProgramState. The
 * data manager loads the kernel, interface and implementation files in that order. It then opens a
 * session whose Access object goes into that state. A label shows the entity counts at start and
 * after every toolbar click.
 */
namespace torneTec.EIF.Datamanager.Palladion.Example
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Windows.Forms;

  using TorneTec.Hbc.Data;

  using StdEIF = torneTec.EIF;

  /// <summary>
  /// Plays the EIF host's part: starts the data manager plug-in and shows its undo and redo buttons.
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// Starts the example.
    /// </summary>
    /// <param name="args">The kernel, interface and implementation files; the ones beside the program by default.</param>
    [STAThread]
    public static void Main(string[] args)
    {
      // The argument at the same index wins, else the base directory: with one argument, only the
      // kernel path comes from it. ToArray fixes all three absolute file URLs at once.
      string[] files = new[] { "Kernel.xml", "Interface.xml", "Implementation.xml" }
        .Select((file, i) => "file://" + Path.GetFullPath(args.Length > i ? args[i] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)))
        .ToArray();
      // This runs after the paths are resolved, so relative arguments resolve against the starting
      // directory, not the base directory.
      Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

      // CreateObject below asks for these same names.
      StdEIF.Object.Register("torneTec.EIF.Datamanager.Palladion", typeof(Datamanager));
      StdEIF.Object.Register("torneTec.EIF.UndoRedoHelper", typeof(UndoRedoHelper));
      ProgramState programState = new ProgramState();
      IFUndoRedo undoRedo = StdEIF.Object.GetInterface<IFUndoRedo>(StdEIF.Object.CreateObject<StdEIF.Object>("torneTec.EIF.UndoRedoHelper"));
      undoRedo.SetParentObject(programState);

      Datamanager datamanager = StdEIF.Object.GetInterface<Datamanager>(StdEIF.Object.CreateObject<StdEIF.Object>("torneTec.EIF.Datamanager.Palladion"));
      datamanager.LoadKernel(new[] { new Location(files[0]) });
      datamanager.LoadClient(new[] { new Location(files[1]) });
      datamanager.LoadImplementation(new[] { new Location(files[2]) });
      // The undo helper's parent state receives this session's Access.
      programState.CurrentAccessInstance = datamanager.GetHandle("Example", "Example session", Flags(SessionFlags.Default)).Get<Access>();

      Label counts = new Label { Dock = DockStyle.Fill };
      Action showCounts = () =>
      {
        counts.Text = string.Join(", ", datamanager.GetEntityCount().Select(count => count.Key + ": " + count.Value));
        Console.WriteLine(counts.Text);
      };
      ToolStripButton undo = new ToolStripButton("Undo");
      ToolStripButton redo = new ToolStripButton("Redo");
      ToolStripButton dump = new ToolStripButton("Dump");
      // The handle is disposed at once, so only opening it with these flags matters.
      dump.Click += (sender, e) => datamanager.GetHandle("Dump", "Dump session", Flags(SessionFlags.Write | SessionFlags.DumpDataModel)).Dispose();
      undoRedo.InitUndoRedoControls(undo, redo);
      foreach (ToolStripButton button in new[] { undo, redo, dump })
      {
        // The Dump handler was added first, so the counts shown come after the dump session.
        button.Click += (sender, e) => showCounts();
      }

      Form form = new Form { Text = "Palladion data manager" };
      form.Controls.Add(counts);
      ToolStrip toolStrip = new ToolStrip();
      toolStrip.Items.AddRange(new ToolStripItem[] { undo, redo, dump });
      form.Controls.Add(toolStrip);
      showCounts();
      Application.Run(form);
    }

    /// <summary>
    /// GetHandle takes its session flags wrapped in a container named "Flags".
    /// </summary>
    private static Container Flags(SessionFlags sessionFlags)
    {
      Container flags = new Container("Flags", "Session flags");
      flags.Add(sessionFlags);
      return flags;
    }
  }
}
