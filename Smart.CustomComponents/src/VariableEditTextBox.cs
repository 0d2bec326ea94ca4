/*
 * A standard TextBox with a Value property that is simply its Text, plus a BindVariable name
 * chosen through VariableSelectEditor2's dropdown; setting BindVariable only stores the name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 变量绑定可编辑文本框（可读可写）
    /// 特点：
    /// 1. 选择变量绑定，可读可写共用同一个变量
    /// 2. Value 属性即文本框内容
    /// 3. 继承原生TextBox，支持所有编辑/输入/光标功能
    /// </summary>
    [ToolboxItem(true), ToolboxBitmap(typeof(TextBox)), DefaultEvent("TextChanged")]
    [Description("变量绑定可读写文本框（可读可写，绑定同一个变量）")]
    public class VariableEditTextBox : TextBox
    {
        private string _bindVariable = string.Empty;

        /// <summary>
        /// The BindVariable editor reads VariableSelectEditor2.VariableList, so changing this copy
        /// does not change the dropdown.
        /// </summary>
        public static List<string> VariableList = new List<string>()
        {
            "检测结果",
            "图像路径"
        };

        /// <summary>
        /// 构造函数：初始化外观
        /// </summary>
        public VariableEditTextBox()
        {
            // TextBox属性自动处理样式，不用手动绘制
            Width = 120;
            Height = 23;
            Font = new Font("微软雅黑", 9F);
            
        }

        #region 对外属性（可读可写共用同一个变量）
        /// <summary>
        /// 绑定变量名（可读可写共用同一个变量）
        /// </summary>
        [Browsable(true), Category("变量绑定"), Description("选择绑定的变量（可读可写共用同一个）")]
        [Editor(typeof(VariableSelectEditor2), typeof(System.Drawing.Design.UITypeEditor))]
        public string BindVariable
        {
            get { return _bindVariable; }
            set 
            { 
                // Stores the name only; it neither repaints nor loads any value into Text.
                _bindVariable = value;
            }
        }

        /// <summary>
        /// 编辑的值（和普通TextBox的Text一样，用户输入/代码赋值自动生效）
        /// </summary>
        [Browsable(false)] // 不用显示TextBox原生Text
        public string Value
        {
            get { return this.Text; }
            // Value and Text share the same state, so TextChanged, the default event, also fires
            // for Value assignments.
            set { this.Text = value; }
        }
        #endregion
    }
}
