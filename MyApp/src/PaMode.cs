/*
 * Defines a three-value enum numbered implicitly from zero.
 */
using System.Data.SQLite;
namespace MyApp
{
    public enum PaMode
    {
        /// <summary>
        /// Value 0, so default(PaMode) and uninitialized fields yield this member.
        /// </summary>
        Tuhao ,
        Xianghao, 
        Yuanjian 
    }
}
