namespace Smart.CustomComponents
{
    //圆角按钮样式枚举
    public enum RoundedButtonStyle
    {
        //主要
        Primary,
        //成功
        Success,
        //警告
        Warning,
        //危险
        Danger,
        //信息
        Info,
        //暗色
        Dark,
        //亮色
        Light,
        //轮廓
        Outline
    }
    //RibbonButton按钮大小枚举
    public enum RibbonButtonSize
    {
        //大
        Large,
        //小
        Small
    }
}
