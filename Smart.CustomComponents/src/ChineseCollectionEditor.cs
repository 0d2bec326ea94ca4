using System;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Smart.CustomComponents
{
    /// <summary>
    /// 中文标题的集合编辑器：就地编辑原集合，确定后通知设计器该属性已修改。
    /// </summary>
    public abstract class ChineseCollectionEditor : CollectionEditor
    {
        private readonly string _title;

        protected ChineseCollectionEditor(Type type, string title) : base(type)
        {
            _title = title;
        }

        protected override CollectionForm CreateCollectionForm()
        {
            CollectionForm form = base.CreateCollectionForm();
            form.Text = _title;
            return form;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // SetItems clears and refills the list it was given, so the owner's ListChanged hooks
            // stay on it. The reference does not change, so the designer is told explicitly.
            object result = base.EditValue(context, provider, value);
            IComponentChangeService changeService = (provider ?? context)?.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
            if (changeService != null && context?.Instance != null && context.PropertyDescriptor != null)
            {
                changeService.OnComponentChanging(context.Instance, context.PropertyDescriptor);
                changeService.OnComponentChanged(context.Instance, context.PropertyDescriptor, value, result);
            }
            return result;
        }
    }

    /// <summary>RibbonStrip.Tabs 的编辑器。</summary>
    public class RibbonTabsEditor : ChineseCollectionEditor
    {
        public RibbonTabsEditor(Type type) : base(type, "选项卡集合编辑器") { }
    }

    /// <summary>RibbonTab.Groups 的编辑器。</summary>
    public class RibbonGroupsEditor : ChineseCollectionEditor
    {
        public RibbonGroupsEditor(Type type) : base(type, "分组集合编辑器") { }
    }

    /// <summary>RibbonGroup.Buttons 的编辑器。</summary>
    public class RibbonButtonsEditor : ChineseCollectionEditor
    {
        public RibbonButtonsEditor(Type type) : base(type, "按钮集合编辑器") { }
    }

    /// <summary>SideMenuItem.Children 的编辑器。</summary>
    public class MenuItemsChineseEditor : ChineseCollectionEditor
    {
        public MenuItemsChineseEditor(Type type) : base(type, "子菜单集合编辑器") { }
    }
}
