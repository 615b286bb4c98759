/*
 * Scales the layout numbers in a nested tree of form-description dictionaries to the current
 * screen DPI, in place. Each node's "props" dictionary has its known size and position entries
 * rescaled through UiDpi.Px, then every node under "children" is handled the same way,
 * recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bravato.Ui;

namespace Bravato.Controller
{
    public static class ResourceScale
    {
        private static readonly HashSet<string> dimensions = new HashSet<string>(new[]
        {
            "Left", "Top", "Width", "Height", "ClientWidth", "ClientHeight", "Font.Height",
            "FixedFont.Height", "DropFont.Height", "FixedRowHeight", "DefaultRowHeight",
            "DefaultColWidth", "ButtonWidth", "ButtonHeight", "DropWidth", "DropHeight", "ItemHeight",
            "TitleParams.Font.Height", "TitleParams.RowHeight", "LabelFont.Height", "TreeFont.Height",
            "FilterDropDown.Font.Height", "SearchFooter.Font.Height", "FixedColWidth"
        });
        public static void Apply(Dictionary<string, object> node)
        {
            var props = J.Map(J.Get(node, "props"));
            // Keys are copied to an array first so entries can be replaced while looping.
            foreach (var key in props.Keys.ToArray())
                if (dimensions.Contains(key) && props[key] is int)
                    props[key] = UiDpi.Px(Convert.ToInt32(props[key]));
                else if (key == "ColWidths" || key == "RowHeights" || key == "DesignSize")
                    props[key] = J.List(props[key]).Select(v => (object)UiDpi.Px(Convert.ToInt32(v))).ToArray();
            foreach (var child in J.List(J.Get(node, "children"))) Apply(J.Map(child));
        }
    }
}
