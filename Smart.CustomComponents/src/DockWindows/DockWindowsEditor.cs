using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Smart.CustomComponents.DockWindows;

namespace Smart.CustomComponents.DockWindows
{
    public class DockWindowsEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            DockSurface instance = context?.Instance as DockSurface;
            if (instance != null && value is DockWindowItemCollection items)
            {
                // Raising changing and changed tells the designer the property was modified,
                // because the returned object reference does not change. Changing comes before
                // the dialog edits, so undo records the collection as it was.
                IComponentChangeService changeService = (provider ?? context)?.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
                var pd = TypeDescriptor.GetProperties(instance)["DockWindows"];
                if (changeService != null)
                    changeService.OnComponentChanging(instance, pd);

                // The dialog edits the collection in place, so the same instance is returned
                // afterwards.
                using (DockWindowsEditorDialog dlg = new DockWindowsEditorDialog(instance, items))
                {
                    dlg.ShowDialog();
                }

                if (changeService != null)
                {
                    changeService.OnComponentChanged(instance, pd, items, items);
                }
            }
            return value;
        }
    }
}
