/*
 * Static accessors read and write a MappingRuleDto's Display, Editable and Placeholder values,
 * with each getter pairing its value with a flag that separates a real value from the default
 * returned for a null rule.
 */
using FireDB.Models;

namespace FireDB.Views
{
    public partial class View_DokumenteOrga
    {
        private sealed partial class MappingRuleAccessors
        {
            /// <summary>
            /// For a null rule, default yields (null, false), and the false flag rather than the
            /// null string marks the missing rule.
            /// </summary>
            private static (string Display, bool isValue) GetDisplay(MappingRuleDto? rule)
                => rule != null ? (rule.Display, true) : default;

            /// <summary>
            /// Hands back the same rule instance, typed as object.
            /// </summary>
            private static object ToEditableSource(MappingRuleDto rule) => rule;

            private static (bool Editable, bool isValue) GetEditable(MappingRuleDto? rule)
                => rule != null ? (rule.Editable, true) : default;

            /// <summary>
            /// A null rule makes the write a silent no-op.
            /// </summary>
            private static void SetEditable(MappingRuleDto? rule, bool value)
            {
                if (rule != null) rule.Editable = value;
            }

            private static object ToPlaceholderSource(MappingRuleDto rule) => rule;

            private static (string Placeholder, bool isValue) GetPlaceholder(MappingRuleDto? rule)
                => rule != null ? (rule.Placeholder, true) : default;

            private static void SetPlaceholder(MappingRuleDto? rule, string value)
            {
                if (rule != null) rule.Placeholder = value;
            }

            private static object ToItemSource(MappingRuleDto rule) => rule;
        }
    }
}
