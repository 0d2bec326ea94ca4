/*
 * Holds the data that ribbon clicks and hit tests pass around. The event args carry the tab, group
 * and button of a clicked button. RibbonHit pairs a rectangle with its tab, group and possibly
 * null button, and RibbonTabHit pairs a tab header rectangle with an index. Every property is
 * get-only and set once by the constructor, so these objects never change after creation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    #region 事件参数

    /// <summary>
    /// Ribbon 按钮点击事件参数：携带所属选项卡、分组与按钮，
    /// 业务方在 ButtonClick 事件中按 Tab.Text / Group.Text / Button.Text 派发逻辑。
    /// </summary>
    public class RibbonButtonEventArgs : EventArgs
    {
        public RibbonTab Tab { get; }
        public RibbonGroup Group { get; }
        public RibbonButton Button { get; }

        public RibbonButtonEventArgs(RibbonTab tab, RibbonGroup group, RibbonButton button)
        {
            this.Tab = tab;
            this.Group = group;
            this.Button = button;
        }
    }

    #endregion

    #region 命中测试结果

    /// <summary>按钮命中：矩形 + 所属 选项卡/分组/按钮（按钮可空=命中分组内非按钮区域用于选中分组）。</summary>
    internal class RibbonHit
    {
        public Rectangle Rect { get; }
        public RibbonTab Tab { get; }
        public RibbonGroup Group { get; }
        /// <summary>
        /// Null when the rectangle covers group space outside any button, which lets a click select
        /// the group itself.
        /// </summary>
        public RibbonButton Button { get; }

        public RibbonHit(Rectangle rect, RibbonTab tab, RibbonGroup group, RibbonButton button)
        {
            this.Rect = rect;
            this.Tab = tab;
            this.Group = group;
            this.Button = button;
        }
    }

    /// <summary>选项卡标签命中：矩形 + 选项卡索引。</summary>
    internal class RibbonTabHit
    {
        public Rectangle Rect { get; }
        public int Index { get; }

        public RibbonTabHit(Rectangle rect, int index)
        {
            this.Rect = rect;
            this.Index = index;
        }
    }

    #endregion
}
