/*
 * Connects RibbonStrip to the WinForms designer. Initialize marks the strip as being in design
 * mode and seeds default tabs only for an empty strip whose host is not loading.
 * InitializeNewComponent seeds once more if the strip is still empty. GetHitTest maps a screen
 * point to strip coordinates and lets the strip decide whether the click goes to the control
 * instead of the designer.
 */
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Smart.CustomComponents
{
    public class RibbonStripDesigner : ControlDesigner
    {
        private RibbonStrip _strip;

        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            _strip = component as RibbonStrip;
            if (_strip != null)
            {
                _strip._designTimeFlag = true;   // 控件内部据此启用设计时交互
                // 关键:仅在"全新控件、尚未加载 InitializeComponent"时才播种默认 2 个选项卡。
                // 反序列化时(Loading)不能播种,否则会 Clear 掉磁盘上保存过的选项卡/分组/按钮。
                IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
                // Without a designer host the default tabs are not seeded here, and seeding is
                // left to InitializeNewComponent.
                if (host != null && !host.Loading && _strip.Tabs.Count == 0)
                    _strip.SeedDefaultTabs();
            }
        }

        public override void InitializeNewComponent(IDictionary defaultValues)
        {
            // The base call runs first so the component's defaults are in place before the empty
            // check.
            base.InitializeNewComponent(defaultValues);
            // 仅作兜底:若实例化时未播种(极端情况下仍为空),再播种一次
            if (_strip != null && _strip.Tabs.Count == 0)
                _strip.SeedDefaultTabs();
        }

        // 让设计器可接收鼠标点击:WinForms 设计器的鼠标事件路由依赖 GetHitTest。
        // 控件可见性由常规绘制提供,这里只负责把点落到正确的设计时子元素(选项卡/分组/按钮)上。
        protected override bool GetHitTest(Point point)
        {
            // Returning false leaves the click with the designer's normal selection handling.
            if (_strip == null) return false;
            Point clientPoint;
            // Any failure while converting the point counts as a miss rather than passing the
            // exception to the designer.
            try { clientPoint = _strip.PointToClient(point); }
            catch { return false; }
            return _strip.DesignHitTest(clientPoint);
        }
    }
}
