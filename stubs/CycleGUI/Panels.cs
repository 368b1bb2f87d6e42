// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
namespace CycleGUI
{
    // No panel is ever shown; every prompt returns a panel object that ignores its calls.
    public static class GUI
    {
        public static Terminal defaultTerminal = new Terminal();

        public static Panel DeclareToolBar(Action<ToolbarPanelBuilder> handler, Panel.ToolbarAnchor anchor) => new Panel();

        public static Panel PromptPanel(PanelBuilder.CycleGUIHandler handler) => new Panel();

        public static Panel PromptOrBringToFront(PanelBuilder.CycleGUIHandler handler, object instancingObject = null) => new Panel();

        public static Viewport PromptWorkspaceViewport(Action<Panel> init) => new Viewport();

        public static Panel GetPanelInstancingObject(object instancingObject) => null;
    }

    public class Panel
    {
        public enum ToolbarAnchor { TopLeft, BottomLeft }

        public enum Docking { R }

        public Panel ShowTitle(string title) => this;

        public Panel InitPosRelative(Panel relativeTo, float myPivotX, float myPivotY, float otherPivotX, float otherPivotY, int offsetX, int offsetY) => this;

        public Panel SetDefaultDocking(Docking docking) => this;

        public void Repaint(bool now = false) { }

        public void Exit() { }

        public void BringToFront() { }

        public void IfTerminalQuit(Action action) { }
    }

    // Every widget reports "nothing chosen": buttons are not pressed, values are left alone.
    public class PanelBuilder
    {
        public delegate void CycleGUIHandler(PanelBuilder pb);

        public class Row
        {
            public bool Label(string text, string hint = null) => false;
        }

        public Panel Panel { get; } = new Panel();

        public void Label(string text) { }

        public void Separator() { }

        public void SameLine(int spacing) { }

        public bool Closing() => false;

        public bool Button(string text, string shortcut = "", string hint = "", string style = "", bool disabled = false) => false;

        public bool ButtonGroup(string prompt, string[] buttons, out int selected)
        {
            selected = -1;
            return false;
        }

        public bool CheckBox(string prompt, ref bool value) => false;

        public bool Toggle(string prompt, ref bool value) => false;

        public bool RadioButtons(string prompt, string[] items, ref int selected) => false;

        public bool DropdownBox(string prompt, string[] items, ref int selected) => false;

        /// <summary>
        /// Returns the selectionIndex it was given (-1 if none was passed), so the caller keeps its
        /// own choice. In CycleGUI, the list box reports the item the user picked.
        /// </summary>
        public int ListBox(string prompt, string[] items, int height, int selectionIndex = -1) => selectionIndex;

        public void PopMenuButton(string text, MenuItem[] items) { }

        public int TabButtons(string id, string[] tabs) => 0;

        public void Table(string title, string[] header, int rows, Action<Row, int> content, int height) { }

        public bool DragFloat(string prompt, ref float value, float step, float min, float max) => false;

        /// <summary>
        /// Always false, with file set to defaultFile. CycleGUI's OpenFile instead opens a file
        /// dialog and returns true once a file is chosen.
        /// </summary>
        public bool OpenFile(string title, string filter, out string file, string defaultFile)
        {
            file = defaultFile;
            return false;
        }

        public bool SaveFile(string title, string filter, out string file, string defaultFile)
        {
            file = defaultFile;
            return false;
        }
    }

    public class ToolbarPanelBuilder : PanelBuilder
    {
    }

    public class MenuItem
    {
        public MenuItem(string text, Action onClick) { }
    }

    public static class UITools
    {
        public static void Alert(string message) { }

        public static bool Input(string prompt, string defaultText, out string result, string hint, string title)
        {
            result = defaultText;
            return false;
        }
    }
}
