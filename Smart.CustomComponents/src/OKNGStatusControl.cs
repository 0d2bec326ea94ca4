/*
 * A WinForms status lamp that shows a single pass/fail flag as a green "OK" or red "NG" panel.
 * Setting IsOK stores the flag, recolours the control through UpdateStyle and asks for a repaint.
 * OnPaint then clears to the background colour and centres the matching word in white.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Label))]
    [DisplayName("OK/NG 状态灯")]
    [Description("视觉检测 OK/NG 状态显示控件")]
    public class OKNGStatusControl : Control
    {
        private bool _isOK = true;

        public OKNGStatusControl()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the whole lamp whenever its size changes.
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            
            Size = new Size(200, 80);
            Font = new Font("Microsoft YaHei UI", 30, FontStyle.Bold);
            // Called here so the initial colours match the default _isOK of true, which gives a
            // green background.
            UpdateStyle();
        }

        [Category("数据绑定")]
        [Description("绑定的变量名称")]
        public string BindVariable { get; set; }

        [Category("状态设置")]
        [Description("设置为true显示OK，false显示NG")]
        public bool IsOK
        {
            get => _isOK;
            set
            {
                _isOK = value;
                UpdateStyle();
                Invalidate();
            }
        }

        private void UpdateStyle()
        {
            BackColor = _isOK ? Color.LimeGreen : Color.Red;
            ForeColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // The shown word comes only from the flag; the Text set in InitLayout is not used by
            // this method.
            string text = _isOK ? "OK" : "NG";
            using (StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                e.Graphics.DrawString(text, Font, brush, ClientRectangle, sf);
            }
        }

        protected override void InitLayout()
        {
            base.InitLayout();
            Text = "OK/NG";
        }
    }
}
