using System;
using System.ComponentModel;
using System.Globalization;
using WeifenLuo.WinFormsUI.Docking;

namespace Smart.CustomComponents.DockWindows
{
    /// <summary>
    /// 停靠位置的中文显示：属性网格里显示并接受与编辑器列表相同的中文名（左/右/文档…）。
    /// </summary>
    public class DockStateChineseConverter : EnumConverter
    {
        public DockStateChineseConverter() : base(typeof(DockState))
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is DockState state)
                return DockWindowsEditorDialog.StateName(state);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // A Chinese name maps back to its state; anything else, such as "DockLeft", goes to
            // the enum parser, which throws on an unknown name.
            if (value is string text)
            {
                foreach (DockState state in Enum.GetValues(typeof(DockState)))
                    if (DockWindowsEditorDialog.StateName(state) == text.Trim()) return state;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
