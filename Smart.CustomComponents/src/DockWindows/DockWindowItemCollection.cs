/*
 * Ordered, editable list of DockWindowItem entries with no behavior beyond Collection<T>.
 */
using System.Collections.ObjectModel;

namespace Smart.CustomComponents.DockWindows
{
    public class DockWindowItemCollection : Collection<DockWindowItem>
    {
        public DockWindowItemCollection()
        {
        }
    }
}
