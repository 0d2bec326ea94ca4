/*
 * Declares 日志级别枚举, with five members holding explicit values 0 through 4.
 */
namespace Smart.CustomComponents
{
    public enum 日志级别枚举
    {
        调试 = 0,
        信息 = 1,
        警告 = 2,
        错误 = 3,
        致命 = 4
    }
}
