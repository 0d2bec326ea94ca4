/*
 * Paints a read-only string, DisplayValue, inside the control. BindVariable holds a variable name
 * picked from VariableSelectEditor's dropdown. Setting either property repaints, but only setting
 * BindVariable raises ValueChanged. The text is centred vertically and aligned left, centre or
 * right. Mouse-down and key-press input is swallowed without raising the matching events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 变量绑定只读显示标签（纯只读，不可编辑）
    /// 特点：
    /// 1. 选择变量绑定，显示 DisplayValue 的数值
    /// 2. 不可编辑（忽略鼠标按下与键盘输入）
    /// 3. 自绘文字，支持左/中/右对齐
    /// </summary>
    [ToolboxItem(true), ToolboxBitmap(typeof(Label)), DefaultEvent("ValueChanged")]
    [Description("只读数据显示标签（属性面板选择绑定变量）")]
    public class VariableDisplayLabel : Control
    {
        private string _bindVariable = string.Empty;
        /// <summary>
        /// This placeholder stays until code assigns DisplayValue; nothing in this control fills it
        /// from BindVariable.
        /// </summary>
        private string _displayValue = "——";
        private ContentAlignment _textAlign;

        /// <summary>
        /// 构造函数：初始化外观
        /// </summary>
        public VariableDisplayLabel()
        {
            // 自绘 + 双缓冲
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

            
            // 默认样式和TextBox一致
            Font = new Font("微软雅黑", 9F);
            ForeColor = Color.Navy; // 数据显示用深蓝色
            Width = 120;
            Height = 23;
            // Assigning through the property makes the initial value match the
            // DefaultValue(MiddleLeft) attribute on TextAlign, instead of the enum field's
            // default.
            TextAlign = ContentAlignment.MiddleLeft;
        }

        #region 对外属性
        /// <summary>
        /// 绑定变量名（显示这个变量的值）
        /// </summary>
        [Browsable(true), Category("数据绑定"), Description("选择要显示的变量（只读）")]
        [Editor(typeof(VariableSelectEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string BindVariable
        {
            get { return _bindVariable; }
            set 
            { 
                // There is no equality check, so ValueChanged fires on every assignment, even of
                // the same name. The painted DisplayValue does not change; only the repaint
                // happens.
                _bindVariable = value;
                Invalidate(); // 刷新显示
                OnValueChanged(EventArgs.Empty); // 触发值变化事件
            }
        }

        /// <summary>
        /// 当前显示的值（代码可通过这个属性设置显示值）
        /// </summary>
        [Browsable(true), Category("数据显示"), Description("当前显示的数值")]
        public string DisplayValue
        {
            get { return _displayValue; }
            set 
            { 
                // Unlike BindVariable, this setter does not raise ValueChanged.
                _displayValue = value;
                Invalidate(); // 重绘显示
            }
        }

        /// <summary>
        /// 文本对齐方式
        /// </summary>
        [Browsable(true), Category("外观"), DefaultValue(ContentAlignment.MiddleLeft)]
        public ContentAlignment TextAlign
        {
            get { return _textAlign; }
            set { _textAlign = value; Invalidate(); }
        }
        #endregion

        #region 核心事件
        /// <summary>
        /// 值变化事件
        /// </summary>
        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }
        #endregion

        #region 绘制样式（只读显示）
        /// <summary>
        /// 绘制控件
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // 1. 绘制背景
            g.Clear(BackColor);

            // 2. 绘制数值文字
            using (Brush textBrush = new SolidBrush(ForeColor))
            using (StringFormat stringFormat = new StringFormat())
            {
                // Only MiddleCenter and MiddleRight are mapped explicitly. Every other
                // ContentAlignment, including all Top and Bottom values, draws as MiddleLeft.
                switch (TextAlign)
                {
                    case ContentAlignment.MiddleCenter:
                        stringFormat.Alignment = StringAlignment.Center;
                        stringFormat.LineAlignment = StringAlignment.Center;
                        break;
                    case ContentAlignment.MiddleRight:
                        stringFormat.Alignment = StringAlignment.Far;
                        stringFormat.LineAlignment = StringAlignment.Center;
                        break;
                    default: // MiddleLeft 默认
                        stringFormat.Alignment = StringAlignment.Near;
                        stringFormat.LineAlignment = StringAlignment.Center;
                        break;
                }
                
                // 绘制：直接显示 DisplayValue 属性值
                g.DrawString(DisplayValue, Font, textBrush, ClientRectangle, stringFormat);
            }
        }
        #endregion

        #region 禁止编辑
        /// <summary>
        /// 不预处理任何消息
        /// </summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            // Skips the base preprocessing, so this control handles no command or dialog keys
            // itself.
            return false; // 不处理任何消息
        }

        /// <summary>
        /// 禁止点击交互
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // 啥都不做
        }

        /// <summary>
        /// 禁止键盘输入
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Each character is marked as handled. Neither this override nor OnMouseDown calls the
            // base method, so KeyPress and MouseDown subscribers never hear these events.
            e.Handled = true; // 阻止所有输入
        }
        #endregion

        /// <summary>
        /// A separate copy of the names. The BindVariable editor reads
        /// VariableSelectEditor.VariableList, not this list.
        /// </summary>
        public static List<string> VariableList = new List<string>()
        {
            "检测结果",
            "图像路径"
        };

    }
}
