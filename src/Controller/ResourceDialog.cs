using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller;

/// <summary>
/// Dialog built from its layout in layouts.json, shipped next to the program.
/// </summary>
public class ResourceDialog : LightForm
{
    public readonly ResourceView View;
    public ResourceDialog(string formName)
    {
        var node = LoadLayout(formName);
        // Scaled before any control is made, so every bound below is already in device pixels.
        ResourceScale.Apply(node);
        var props = J.Map(J.Get(node, "props"));
        AutoScaleMode = AutoScaleMode.None;
        Font = LightStyle.DefaultFont();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = J.S(props, "Caption");
        ClientSize = new Size(J.I(props, "ClientWidth"), J.I(props, "ClientHeight"));
        View = new ResourceView(this, node);
    }
    /// <summary>
    /// The layout tree of one form, read afresh so scaling never applies twice.
    /// </summary>
    internal static Dictionary<string, object> LoadLayout(string formName)
    {
        var all = J.Map(J.Read(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "layouts.json"))));
        if (!(J.Get(all, formName) is Dictionary<string, object> node)) throw new KeyNotFoundException("没有窗口布局 " + formName);
        return node;
    }
    /// <summary>
    /// Clicking the button runs the action; an exception is shown and keeps the dialog open,
    /// otherwise the dialog closes with OK.
    /// </summary>
    public void Ok(string buttonName, Action action)
    {
        var button = View.Get<Button>(buttonName);
        button.DialogResult = DialogResult.None;
        button.Click += (s, e) =>
        {
            try { action(); }
            catch (Exception ex) { LightMessageBox.Show(this, UserText.Error(ex)); return; }
            DialogResult = DialogResult.OK;
        };
    }
}

/// <summary>
/// The named controls of a layout, and its popup menus.
/// </summary>
public sealed class ResourceView
{
    public readonly Dictionary<string, Control> Named = new Dictionary<string, Control>();
    private readonly Form form;
    private readonly Dictionary<string, Dictionary<string, object>> menus = new Dictionary<string, Dictionary<string, object>>();
    // Controls whose layout names a popup menu, with that menu's name.
    private readonly List<KeyValuePair<Control, string>> menuUsers = new List<KeyValuePair<Control, string>>();
    internal ResourceView(Form owner, Dictionary<string, object> node)
    {
        form = owner;
        Add(owner, node);
    }
    public T Get<T>(string name) where T : Control { return (T)Named[name]; }
    public string TextOf(string name) { return Named[name].Text; }
    public void TextOf(string name, string value) { Named[name].Text = value; }
    /// <summary>
    /// Builds the popup menu named in the layout and gives it to the controls that name it;
    /// clicking an item calls handler with the item's name.
    /// </summary>
    public ContextMenuStrip Popup(string name, Action<string> handler)
    {
        var menu = new ContextMenuStrip();
        foreach (var child in J.List(J.Get(menus[name], "children")).Select(J.Map))
        {
            var item = new ToolStripMenuItem(J.S(J.Map(J.Get(child, "props")), "Caption")) { Name = J.S(child, "name") };
            item.Click += (s, e) => handler(item.Name);
            menu.Items.Add(item);
        }
        foreach (var user in menuUsers.Where(u => u.Value == name)) user.Key.ContextMenuStrip = menu;
        form.Disposed += (s, e) => menu.Dispose();
        return menu;
    }
    private void Add(Control parent, Dictionary<string, object> node)
    {
        foreach (var child in J.List(J.Get(node, "children")).Select(J.Map))
        {
            var name = J.S(child, "name");
            if (J.S(child, "class") == "PopupMenu") { menus[name] = child; continue; }
            var props = J.Map(J.Get(child, "props"));
            var control = Create(J.S(child, "class"), props);
            control.Name = name;
            control.Bounds = new Rectangle(J.I(props, "Left"), J.I(props, "Top"), J.I(props, "Width"), J.I(props, "Height"));
            if (props.ContainsKey("Caption")) control.Text = J.S(props, "Caption");
            if (props.ContainsKey("PopupMenu")) menuUsers.Add(new KeyValuePair<Control, string>(control, J.S(props, "PopupMenu")));
            // ModalResult 1 is OK and 2 is Cancel, which also become Enter and Esc.
            if (control is Button button && props.ContainsKey("ModalResult"))
            {
                button.DialogResult = J.I(props, "ModalResult") == 1 ? DialogResult.OK : DialogResult.Cancel;
                if (button.DialogResult == DialogResult.OK) form.AcceptButton = button; else form.CancelButton = button;
            }
            parent.Controls.Add(control);
            if (name != "") Named[name] = control;
            Add(control, child);
        }
    }
    private static Control Create(string type, Dictionary<string, object> props)
    {
        var items = J.List(J.Get(props, "Items")).Select(Convert.ToString).ToArray();
        switch (type)
        {
            case "VclLabel": return new VclLabel();
            case "VclCheckBox": return new VclCheckBox { Checked = J.B(props, "Checked") };
            case "VclComboBox":
                var combo = new VclComboBox { DropDownStyle = J.S(props, "Style") == "csDropDownList" ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown };
                combo.Items.AddRange(items);
                return combo;
            case "VclSplitButton": return new VclSplitButton();
            case "DfmSplitter": return new DfmSplitter();
            case "CheckListEdit": return new CheckListEdit(items);
            case "PickerEdit": return new PickerEdit { IsWallet = J.B(props, "IsWallet"), ReadOnly = J.B(props, "ReadOnly"), Mask = J.B(props, "Mask") };
            case "LightButton": return new LightButton();
            case "LightTextBox":
                var multiline = J.B(props, "Multiline");
                return new LightTextBox { Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, ReadOnly = J.B(props, "ReadOnly"), UseSystemPasswordChar = J.B(props, "Password") };
            case "ListView":
                var list = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                foreach (var column in J.List(J.Get(props, "Columns")).Select(J.Map)) list.Columns.Add(J.S(column, "Caption"), J.I(column, "Width", 60));
                return list;
            // The tree's items are kept in the layout and added by the caller through
            // OriginalResourceTrees.
            case "TreeView": return new TreeView { CheckBoxes = J.B(props, "CheckBoxes") };
            case "ProgressBar": return new ProgressBar();
            default: throw new NotSupportedException("未知控件类型 " + type);
        }
    }
}
