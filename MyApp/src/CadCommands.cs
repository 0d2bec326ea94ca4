using Autodesk.AutoCAD.Runtime;

namespace MyApp
{
    /// <summary>AutoCAD 加载本插件后可用的命令</summary>
    public class CadCommands
    {
        /// <summary>CADCJ 打开的报价窗口;扒取命令把结果交给它</summary>
        public static Form3 MainForm { get; private set; }

        /// <summary>打开报价窗口(非模态,只建一次;关掉后再运行则重建)</summary>
        [CommandMethod("CADCJ")]
        public static void Cadcj()
        {
            // A closed non-modal form is disposed and cannot be shown again, so a fresh one is
            // built whenever the previous window was closed or never opened.
            if (MainForm == null || MainForm.IsDisposed) MainForm = new Form3();
            MainForm.Show();
            // Activate brings an already open window to the front when the command is run a second
            // time.
            MainForm.Activate();
        }

        /// <summary>扒图号(报价窗口工具栏 扒图号 发送)</summary>
        [CommandMethod("CADPATU")]
        public static void CadPaTu() { PaTextSelector.Pick(PaMode.Tuhao); }

        /// <summary>扒箱号(挂在报价窗口当前选中的图号下)</summary>
        [CommandMethod("CADPAXH")]
        public static void CadPaXh() { PaTextSelector.Pick(PaMode.Xianghao); }

        /// <summary>扒元件(挂在报价窗口当前选中的箱号下)</summary>
        [CommandMethod("CADPAYJ")]
        public static void CadPaYj() { PaTextSelector.Pick(PaMode.Yuanjian); }
    }
}
