// Stand-in for SolidWorks: task pane views, the status-bar progress bar and the command manager
// (groups, items, tabs) whose items the host shows as buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn;

// DisplayWindowFromHandlex64 takes the WinForms control with that handle; the host parents it.
public sealed class StandInTaskpaneView : TaskpaneView
{
    private readonly SolidWorksApplication _app;

    internal StandInTaskpaneView(SolidWorksApplication app, string toolTip)
    {
        _app = app;
        ToolTip = toolTip;
    }

    public string ToolTip { get; }
    public Control Control { get; private set; }
    public bool Active { get; private set; }

    public bool DisplayWindowFromHandlex64(long Handle)
    {
        // Control.FromHandle only finds WinForms controls of this process, so any other window
        // handle leaves Control null and returns false here. SolidWorks can host any native window
        // handle in the pane.
        Control = Control.FromHandle(new IntPtr(Handle));
        _app.NotifyChanged();
        return Control != null;
    }

    public bool ShowView()
    {
        Active = true;
        _app.NotifyChanged();
        return true;
    }

    public bool IsActiveTab() => Active;

    public bool DeleteView()
    {
        Active = false;
        Control = null;
        _app.RemovePane(this);
        return true;
    }
}

public sealed class StandInProgressBar : UserProgressBar
{
    public bool Running { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public int Lower { get; private set; }
    public int Upper { get; private set; } = 100;
    public int Position { get; private set; }
    internal Action Changed { get; set; }

    public bool Start(int Lower, int Upper, string Title)
    {
        this.Lower = Lower;
        this.Upper = Upper;
        Position = Lower;
        Running = true;
        return UpdateTitle(Title);
    }

    public int UpdateProgress(int Position)
    {
        this.Position = Position;
        Changed?.Invoke();
        return 0;
    }

    public bool UpdateTitle(string Title)
    {
        this.Title = Title ?? string.Empty;
        Changed?.Invoke();
        return true;
    }

    public void End()
    {
        Running = false;
        Changed?.Invoke();
    }
}

public sealed class StandInCommandItem
{
    public string Name { get; set; }
    public string ToolTip { get; set; }
    public string Callback { get; set; }
    public string EnableMethod { get; set; }
    public int CommandId { get; set; }
}

public sealed class StandInCommandManager : CommandManager
{
    private int _nextCommandId = 1000;

    public List<StandInCommandGroup> Groups { get; } = new List<StandInCommandGroup>();
    public List<StandInCommandTab> Tabs { get; } = new List<StandInCommandTab>();
    // Items of activated groups, in order: what the host shows.
    public StandInCommandItem[] ActiveItems => Groups.Where(g => g.Activated).SelectMany(g => g.Items).ToArray();
    internal Action Changed { get; set; }

    public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
    {
        Errors = 0;
        RemoveCommandGroup2(UserID, true);
        var group = new StandInCommandGroup(this, UserID, Title);
        Groups.Add(group);
        return group;
    }

    public int RemoveCommandGroup2(int UserID, bool RuntimeOnly)
    {
        int removed = Groups.RemoveAll(g => g.UserID == UserID);
        Changed?.Invoke();
        return removed > 0 ? 0 : 1;
    }

    public CommandTab GetCommandTab(int DocumentType, string Name)
    {
        return Tabs.FirstOrDefault(t => t.DocumentType == DocumentType && t.Name == Name);
    }

    public CommandTab AddCommandTab(int DocumentType, string Name)
    {
        var tab = new StandInCommandTab { DocumentType = DocumentType, Name = Name };
        Tabs.Add(tab);
        Changed?.Invoke();
        return tab;
    }

    public bool RemoveCommandTab(CommandTab Tab)
    {
        bool removed = Tabs.Remove(Tab as StandInCommandTab);
        Changed?.Invoke();
        return removed;
    }

    internal int NextCommandId() => _nextCommandId++;
}

public sealed class StandInCommandGroup : CommandGroup
{
    private readonly StandInCommandManager _manager;

    internal StandInCommandGroup(StandInCommandManager manager, int userId, string title)
    {
        _manager = manager;
        UserID = userId;
        Title = title;
    }

    public int UserID { get; }
    public string Title { get; }
    public bool Activated { get; private set; }
    public List<StandInCommandItem> Items { get; } = new List<StandInCommandItem>();
    public bool HasToolbar { get; set; }
    public bool HasMenu { get; set; }

    /// <summary>
    /// Position, HintString, ImageListIndex, UserID and MenuTBOption are ignored here, so every
    /// item is simply appended to Items in call order. SolidWorks uses Position to place the item,
    /// ImageListIndex to pick its icon and MenuTBOption to put it on the menu, the toolbar or both.
    /// </summary>
    public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
    {
        Items.Add(new StandInCommandItem { Name = Name, ToolTip = ToolTip, Callback = CallbackFunction, EnableMethod = EnableMethod, CommandId = _manager.NextCommandId() });
        return Items.Count - 1;
    }

    public int get_CommandID(int Index) => Index >= 0 && Index < Items.Count ? Items[Index].CommandId : -1;

    public bool Activate()
    {
        Activated = true;
        _manager.Changed?.Invoke();
        return true;
    }
}

public sealed class StandInCommandTab : CommandTab
{
    public int DocumentType { get; set; }
    public string Name { get; set; }
    public List<StandInCommandTabBox> Boxes { get; } = new List<StandInCommandTabBox>();

    public CommandTabBox AddCommandTabBox()
    {
        var box = new StandInCommandTabBox();
        Boxes.Add(box);
        return box;
    }
}

public sealed class StandInCommandTabBox : CommandTabBox
{
    public List<int> CommandIds { get; } = new List<int>();

    public bool AddCommands(object CommandIDs, object TextTypes)
    {
        CommandIds.AddRange((CommandIDs as Array)?.Cast<object>().Select(Convert.ToInt32) ?? new int[0]);
        return CommandIDs is Array;
    }
}
