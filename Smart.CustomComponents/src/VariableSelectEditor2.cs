/*
 * The dropdown editor for VariableEditTextBox.BindVariable, and the same pattern as
 * VariableSelectEditor except that it reads its own static VariableList and sets a ComboBox width.
 * EditValue blocks in DropDownControl, and the selection handler stores the pick in the captured
 * value and closes the dropdown, so that pick is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.ComponentModel;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 变量绑定编辑器（VariableEditTextBox 专用）
    /// 属性面板点击时弹出变量下拉框，可读可写共用同一个变量
    /// </summary>
    public class VariableSelectEditor2 : UITypeEditor
    {
        private IWindowsFormsEditorService _editorService;

        /// <summary>
        /// 设置编辑器样式（下拉）
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        /// <summary>
        /// 核心：获取组件内置变量列表（静态公共，给所有自定义组件用）
        /// 可读可写共用同一个变量：检测结果、图像路径等
        /// </summary>
        public static List<string> VariableList = new List<string>()
        {
            "检测结果",
            "图像路径"
        };

        /// <summary>
        /// 弹出下拉列表编辑变量
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The service is kept in a field so the selection handler can close the dropdown.
            _editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

            // 直接从静态公共列表 VariableList 获取变量（给所有自定义控件复用）
            List<string> variableList = VariableSelectEditor2.VariableList;

            // 创建下拉列表控件
            var comboBox = new ComboBox();
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Width is the only setting that differs from VariableSelectEditor's ComboBox.
            comboBox.Width = 100;

            // 加载变量列表（可读可写共用同一个变量）
            foreach (string varName in variableList)
            {
                comboBox.Items.Add(varName);
            }

            // 选中当前变量
            comboBox.SelectedItem = value?.ToString();

            // 选择变化事件
            comboBox.SelectedIndexChanged += (s, e) =>
            {
                // Rewriting the captured value makes EditValue return the new name. The handler is
                // attached after the preselection, so preselecting does not trigger it.
                value = comboBox.SelectedItem?.ToString();
                _editorService?.CloseDropDown();
            };

            // 显示下拉
            _editorService?.DropDownControl(comboBox);

            // Closing the dropdown without a selection change returns the original value; a value
            // absent from the list leaves nothing preselected.
            return value;
        }
    }
}
