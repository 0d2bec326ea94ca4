using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace Smart.CustomComponents.DockWindows
{
    /// <summary>
    /// 设计时承载停靠窗口清单的控件；清单由 <see cref="DockWindowsEditor"/> 就地编辑。
    /// </summary>
    public class DockSurface : Control
    {
        // 设计器从别处加载本库时，先挂上依赖解析，再用到 DockPanelSuite 的类型。
        static DockSurface()
        {
            RuntimeDependencyResolver.EnsureRegistered();
        }

        private readonly DockWindowItemCollection _dockWindows = new DockWindowItemCollection();

        /// <summary>
        /// The collection is never replaced: the editor changes this instance and then reports
        /// the property as changed.
        /// </summary>
        [Editor(typeof(DockWindowsEditor), typeof(UITypeEditor))]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public DockWindowItemCollection DockWindows
        {
            get { return _dockWindows; }
        }
    }
}
