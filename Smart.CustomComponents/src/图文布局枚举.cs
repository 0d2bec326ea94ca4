/*
 * Declares 图文布局枚举, with six members in the order listed here.
 */
using System.Windows.Forms;

namespace Smart.CustomComponents
{
    public enum 图文布局枚举
    {
        文字居中,
        图下文上,
        图上文下,
        图右文左,
        图左文右,
        纯图片,
    }
}
