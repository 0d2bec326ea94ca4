/*
 * A property-grid dropdown editor that lists the names in its static VariableList and returns the
 * one the user picks. EditValue fills a ComboBox, preselects the current value, and blocks in
 * DropDownControl until the dropdown closes. The SelectedIndexChanged handler rewrites the
 * captured value and closes the dropdown, so the pick becomes the return value.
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
    /// 通用变量下拉选择编辑器（通用型，供所有自定义组件复用）
    /// 属性面板点击时弹出变量下拉框，从静态变量列表中获取变量
    /// </summary>
    public class VariableSelectEditor : UITypeEditor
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
            List<string> variableList = VariableSelectEditor.VariableList;

            // 创建下拉列表控件
            var comboBox = new ComboBox();
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            // 加载变量列表
            foreach (string varName in variableList)
            {
                comboBox.Items.Add(varName);
            }

            // 选中当前变量
            comboBox.SelectedItem = value?.ToString();

            // 选择变化事件
            comboBox.SelectedIndexChanged += (s, e) =>
            {
                // Assigning value here changes the captured parameter that EditValue returns once
                // DropDownControl comes back. The handler is attached after preselection, so
                // preselecting the current name does not close the dropdown at once.
                value = comboBox.SelectedItem?.ToString();
                _editorService?.CloseDropDown();
            };

            // 显示下拉
            _editorService?.DropDownControl(comboBox);

            // If the user closes the dropdown without picking, the original value is returned
            // unchanged. A current value that is not in the list simply leaves nothing
            // preselected.
            return value;
        }
    }
}
