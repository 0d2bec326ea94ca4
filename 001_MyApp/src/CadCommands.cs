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
            if (MainForm == null || MainForm.IsDisposed) MainForm = new Form3();
            MainForm.Show();
            MainForm.Activate();
        }
    }
}
