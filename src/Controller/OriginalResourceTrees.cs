using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Bravato.Controller;

/// <summary>
/// Tree items kept with a tree control's layout in layouts.json: its props "Items" hold nested
/// {"Text": ..., "Items": [...]} entries.
/// </summary>
public static class OriginalResourceTrees
{
    public static TreeNode[] Read(string form, string control)
    {
        var node = Find(ResourceDialog.LoadLayout(form), control) ?? throw new KeyNotFoundException("没有控件 " + form + "." + control);
        return Nodes(J.Get(J.Map(J.Get(node, "props")), "Items"));
    }
    /// <summary>
    /// Every node of the collection, each before its children.
    /// </summary>
    public static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (var child in All(node.Nodes)) yield return child;
        }
    }
    private static TreeNode[] Nodes(object items)
    {
        return J.List(items).Select(J.Map).Select(i => new TreeNode(J.S(i, "Text"), Nodes(J.Get(i, "Items")))).ToArray();
    }
    private static Dictionary<string, object> Find(Dictionary<string, object> node, string name)
    {
        if (J.S(node, "name") == name) return node;
        return J.List(J.Get(node, "children")).Select(c => Find(J.Map(c), name)).FirstOrDefault(n => n != null);
    }
}
