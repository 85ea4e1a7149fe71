using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
#if WINDOWS
using Windows.Graphics;
#endif
namespace FireDB.Views;
public partial class View_KIAvatar : Microsoft.Maui.Controls.ContentView
{
    private sealed class FastPathRuleEditorItem
    {
        public string id { get; set; }
        public string display_name { get; set; }
        public string description { get; set; }
        public string match_mode { get; set; }
        public System.Collections.Generic.List<string> patterns { get; set; } = new System.Collections.Generic.List<string>();
        public string PatternsText
        {
            get
            {
                return System.String.Join(System.Environment.NewLine, patterns ?? new System.Collections.Generic.List<string>());
            }
            set
            {
                patterns = (value ?? System.String.Empty).Replace("\r\n", "\n").Split('\n').Select(delegate(string item)
                {
                    return item.Trim();
                }).Where(delegate(string item)
                {
                    return !System.String.IsNullOrWhiteSpace(item);
                }).ToList();
            }
        }
        public string tool_name { get; set; }
        public string argument_name { get; set; }
        public bool enabled { get; set; }
        public string DisplayTitle
        {
            get
            {
                return $"{display_name} [{tool_name}.{argument_name}]";
            }
        }
        public string DisplaySubtitle
        {
            get
            {
                return $"{id} - {match_mode} - patterns: {patterns?.Count ?? 0} - {(enabled ? "aktiv" : "aus")}";
            }
        }
    }
}
